/*
 * Loads a firmware file of one to six images into unmanaged buffers, finds a bootloader device
 * over USB HID, a COM port or UDP on a chosen network adapter, and writes each image to its
 * region. The UI thread collects the file and the connection choice, then starts a program thread
 * (or, for several images, a thread that runs one program thread per region in turn). Each program
 * thread queries the device, suspends until the Program button resumes it, then erases, programs
 * in 56-byte chunks and checks a CRC-16. The worker reports back only through shared fields
 * (progressStatus, ProgramThreadResults), which a 1 ms timer on the UI thread turns into progress
 * and list-box messages. Device arrival and removal messages from Windows test-open the HID
 * handles to update the attached state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Timers;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace HIDBootLoader
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        // Win32 constants
        const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// WParam values of WM_DEVICECHANGE that WndProc passes on to MyCallBackOnWM_DEVICECHANGE;
        /// all other values go straight to the base handler.
        /// </summary>
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVEPENDING = 0x8003;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        const int DBT_QUERYCHANGECONFIG = 0x0017;
        /// <summary>
        /// Access, sharing and creation arguments for CreateFileA when opening the HID handles and
        /// the COM port.
        /// </summary>
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_READ = 0x00000001;
        const uint FILE_SHARE_WRITE = 0x00000002;
        const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Combined in CloseConnection so that pending reads and writes are cancelled and both
        /// driver buffers are emptied before the port handle is closed.
        /// </summary>
        const uint PURGE_TXABORT = 0x0001;
        const uint PURGE_RXABORT = 0x0002;
        const uint PURGE_TXCLEAR = 0x0004;
        const uint PURGE_RXCLEAR = 0x0008;
        /// <summary>
        /// Restricts SetupDiGetClassDevsA to device interfaces that are present now.
        /// </summary>
        const uint DIGCF_PRESENT = 0x00000002;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;
        /// <summary>
        /// One marker for "closed" shared by hComDev and both Module1 HID handles; CloseInterface
        /// and ProgramThreadAbort put every handle back to this value.
        /// </summary>
        static readonly unsafe void* INVALID_HANDLE_VALUE = (void*)(-1);

        // Bootloader states
        const byte BOOTLOADER_STATE_USB_FOUND = 1;
        /// <summary>
        /// Only BOOTLOADER_STATE_USB_FOUND lets the status timer act on ProgramThreadResults; any
        /// other value freezes the reported result until DeviceAttached sets USB_FOUND again.
        /// </summary>
        const byte BOOTLOADER_STATE_PROGRAMMING_COMPLETE = 3;

        // Thread result codes
        const byte ERR_NONE = 0;
        /// <summary>
        /// Values of ProgramThreadResults. ProgramThreadBody also writes the literal 6 after a
        /// successful erase, which the timer reports as "Erase Complete" and "Programming Started".
        /// </summary>
        const byte PROGRAMMING_COMPLETE = 1;
        const byte ERR_USB_PROGRAM = 2;
        const byte ERR_UNKNOWN = 255;

        // Bootloader commands
        const byte CMD_QUERY = 0x01;
        const byte CMD_ERASE = 0x02;
        const byte CMD_PROGRAM = 0x03;
        const byte CMD_CRC = 0x04;
        const byte CMD_FINISH = 0x05;
        /// <summary>
        /// Image bytes per PROGRAM command: with the command in bytes 0-7 (command, region, offset,
        /// count), 8 + 56 fills one 64-byte packet exactly.
        /// </summary>
        const byte BYTES_PER_PROGRAM_PACKET = 56;

        // Interfaces
        const byte INTERFACE_USB = 0;
        /// <summary>
        /// Stored in selectedInterface; SendPacket and OpenInterface branch on it, and any value
        /// other than LAN or COM is treated as USB.
        /// </summary>
        const byte INTERFACE_COM = 1;
        const byte INTERFACE_LAN = 2;
        /// <summary>
        /// UDP port the device listens on; the first QUERY goes to this port at the subnet
        /// broadcast address.
        /// </summary>
        const int LAN_PORT = 4000;

        // Thread
        Thread ProgramThread = null;
        /// <summary>
        /// Runs MultiImageThreadBody; it only starts and joins program threads and never talks to
        /// the device itself.
        /// </summary>
        Thread MultiImageThread = null;

        // Connection: the interface and the COM port or network adapter chosen for the program
        // thread, and the region that it programs
        byte selectedInterface;
        /// <summary>
        /// Name of a COM port (for example COM3) or of a network adapter, copied from the combo box
        /// when the thread starts.
        /// </summary>
        string selectedConnection;
        /// <summary>
        /// Copied into a local by ProgramThreadBody right away, so a later ProgramThreadStart for
        /// the next region does not change a running thread's region.
        /// </summary>
        byte currentRegion = 0;
        /// <summary>
        /// Handle of the open COM port, or INVALID_HANDLE_VALUE while none is open.
        /// </summary>
        private unsafe void* hComDev = INVALID_HANDLE_VALUE;
        /// <summary>
        /// Open only while the LAN interface is in use; null means no socket, and SendPacket then
        /// fails at once.
        /// </summary>
        UdpClient udpClient = null;
        /// <summary>
        /// Starts as the subnet broadcast address; after the first answer SendPacket replaces it
        /// with the sender's address, so later commands go to that device alone.
        /// </summary>
        IPEndPoint deviceEndPoint = null;

        // Thread Results
        string DeviceIDToFind;
        /// <summary>
        /// Lowercase substring that FindHidInterface looks for in each HID device path; the path is
        /// lowercased before comparing.
        /// </summary>
        byte QueryThreadResults;
        byte ProgramThreadResults=0;
        byte EraseThreadResults=0;
        byte VerifyThreadResults;
        byte ReadThreadResults=0;
        byte UnlockConfigThreadResults=0;
        byte ResetThreadResults;

        // button restore value
        bool btn_Verify_restore;
        bool btn_ResetDevice_restore; 
        bool btn_DumpMemory_restore;
        bool btn_Query_restore;
        bool btn_ProgramVerify_restore;
        bool btn_OpenHexFile_restore;
        bool btn_ExportHex_restore;
        bool btn_EraseDevice_restore;
        bool btn_ReadDevice_restore;
        bool ckbox_ConfigWordProgramming_restore;

        // Memory Data
        static unsafe _MEMORY_REGION* memoryRegions = null;
        /// <summary>
        /// Percentage 0-100 written by the program thread and read by the status timer, which
        /// clamps it before setting the progress bar.
        /// </summary>
        float progressStatus;
        /// <summary>
        /// Gate for the status timer: set to BOOTLOADER_STATE_USB_FOUND by DeviceAttached, then to
        /// a final value after the first finished or failed result.
        /// </summary>
        byte bootloaderState = 0;

        // Device Information Data
        byte bytesPerInstructionWord;
        byte bytesPerAddressInHex;
        bool unlockStatus = false;
        bool enablePrint;
        byte bytesPerAddress;
        byte bytesPerPacket;
        byte memoryRegionsDetected;
        /// <summary>
        /// Re-entry guard for tmr_ThreadStatus_Tick, whose interval is 1 ms.
        /// </summary>
        bool inTimer = false;
        /// <summary>
        /// Set by DeviceAttached; DeviceRemoved prints its success lines only when this is set. It
        /// is a separate flag from Module1.deviceAttached.
        /// </summary>
        bool deviceAttached = false;
        /// <summary>
        /// Scratch pointer used while freeing or filling regions; the buffers themselves are owned
        /// by pData0-pData5.
        /// </summary>
        private unsafe byte* pData;
        /// <summary>
        /// Heap buffers holding the images for regions 0-5, reached only through getMemoryRegion
        /// and setMemoryRegion. They are freed and set to null by LoadFirmwareFile, DeviceRemoved
        /// and ReleaseResources.
        /// </summary>
        private unsafe byte* pData0;
        private unsafe byte* pData1;
        private unsafe byte* pData2;
        private unsafe byte* pData3;
        private unsafe byte* pData4;
        private unsafe byte* pData5;


        private System.Windows.Forms.Button btn_ProgramVerify;
        private System.Windows.Forms.Button btn_OpenHexFile;
        private System.Windows.Forms.SaveFileDialog dialog_ExportHex;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.ProgressBar progressBar_Status;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.ComboBox comboBox_COM;
        private System.Windows.Forms.Button btn_FindDev;
        private System.Windows.Forms.RadioButton radioButton_USB;
        private System.Windows.Forms.RadioButton radioButton_ETH;
        private System.Windows.Forms.RadioButton radioButton_COM;
        private System.Windows.Forms.GroupBox groupBox_interface;
        private System.Windows.Forms.GroupBox groupBox_ETH;
        private System.Windows.Forms.GroupBox groupBox_COM;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Timer tmr_RetryTimer;
        private System.Windows.Forms.GroupBox groupBox_deviceInfo;
        private System.Windows.Forms.Label label_device_date;
        private System.Windows.Forms.Label label_device_fw;
        private System.Windows.Forms.Label label_device_hw;
        private System.Windows.Forms.TextBox textBox_device_hw;
        private System.Windows.Forms.TextBox textBox_device_date;
        private System.Windows.Forms.TextBox textBox_device_fw;
        private System.Windows.Forms.GroupBox groupBox_info;
        private System.Windows.Forms.Button btn_exit;
        private System.Windows.Forms.GroupBox groupBox_fileInfo;
        private System.Windows.Forms.TextBox textBox_file_date;
        private System.Windows.Forms.TextBox textBox_file_fw;
        private System.Windows.Forms.TextBox textBox_file_hw;
        private System.Windows.Forms.Label label_file_date;
        private System.Windows.Forms.Label label_file_fw;
        private System.Windows.Forms.Label label_file_hw;
        private System.Windows.Forms.TextBox textBox_device_bl;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer tmr_ThreadStatus;

        /// <summary>
        /// Sets the device ID and the packet size after the controls exist; every command, answer
        /// and HID report is sized from bytesPerPacket.
        /// </summary>
        public Form1()
        {
            InitializeComponent();

            DeviceIDToFind = "vid_1209&pid_0001";
            // Each packet is 64 bytes; a HID report adds one report-ID byte in front, giving 65.
            bytesPerPacket = 64;
        }

        /// <summary>
        /// Called from Dispose: disposes the components container (which holds both timers) and
        /// frees every region buffer still allocated.
        /// </summary>
        private unsafe void ReleaseResources()
        {
            byte region;
            if (components != null)
            {
                components.Dispose();
            }


            // Regions 0-5 match the six pData fields; setting each to null afterwards keeps a
            // later free from seeing the same pointer twice.
            for (region = 0; region < 6; region++)
            {
                pData = getMemoryRegion(region);
                if (pData != null)
                {
                    Module1.free(pData);
                    setMemoryRegion(region, null);
                }
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        protected void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.btn_ProgramVerify = new System.Windows.Forms.Button();
            this.btn_OpenHexFile = new System.Windows.Forms.Button();
            this.progressBar_Status = new System.Windows.Forms.ProgressBar();
            this.tmr_ThreadStatus = new System.Windows.Forms.Timer(this.components);
            this.dialog_ExportHex = new System.Windows.Forms.SaveFileDialog();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.comboBox_COM = new System.Windows.Forms.ComboBox();
            this.btn_FindDev = new System.Windows.Forms.Button();
            this.radioButton_USB = new System.Windows.Forms.RadioButton();
            this.radioButton_ETH = new System.Windows.Forms.RadioButton();
            this.radioButton_COM = new System.Windows.Forms.RadioButton();
            this.groupBox_interface = new System.Windows.Forms.GroupBox();
            this.groupBox_ETH = new System.Windows.Forms.GroupBox();
            this.groupBox_COM = new System.Windows.Forms.GroupBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btn_exit = new System.Windows.Forms.Button();
            this.tmr_RetryTimer = new System.Windows.Forms.Timer(this.components);
            this.groupBox_deviceInfo = new System.Windows.Forms.GroupBox();
            this.textBox_device_bl = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textBox_device_date = new System.Windows.Forms.TextBox();
            this.textBox_device_fw = new System.Windows.Forms.TextBox();
            this.textBox_device_hw = new System.Windows.Forms.TextBox();
            this.label_device_date = new System.Windows.Forms.Label();
            this.label_device_fw = new System.Windows.Forms.Label();
            this.label_device_hw = new System.Windows.Forms.Label();
            this.groupBox_info = new System.Windows.Forms.GroupBox();
            this.groupBox_fileInfo = new System.Windows.Forms.GroupBox();
            this.textBox_file_date = new System.Windows.Forms.TextBox();
            this.textBox_file_fw = new System.Windows.Forms.TextBox();
            this.textBox_file_hw = new System.Windows.Forms.TextBox();
            this.label_file_date = new System.Windows.Forms.Label();
            this.label_file_fw = new System.Windows.Forms.Label();
            this.label_file_hw = new System.Windows.Forms.Label();
            this.groupBox_interface.SuspendLayout();
            this.groupBox_ETH.SuspendLayout();
            this.groupBox_COM.SuspendLayout();
            this.panel1.SuspendLayout();
            this.groupBox_deviceInfo.SuspendLayout();
            this.groupBox_info.SuspendLayout();
            this.groupBox_fileInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // listBox1
            // 
            this.listBox1.BackColor = System.Drawing.SystemColors.ControlLight;
            this.listBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listBox1.Font = new System.Drawing.Font("Courier New", 11.25F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.listBox1.ForeColor = System.Drawing.Color.FromArgb(((System.Int32)(((System.Byte)(192)))), ((System.Int32)(((System.Byte)(64)))), ((System.Int32)(((System.Byte)(0)))));
            this.listBox1.FormattingEnabled = true;
            this.listBox1.ItemHeight = 17;
            this.listBox1.Items.AddRange(new object[] {
            "Open Firmware *.bin File."});
            this.listBox1.Location = new System.Drawing.Point(6, 29);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(468, 136);
            this.listBox1.TabIndex = 10;
            this.listBox1.SelectedIndexChanged += 
                new System.EventHandler(this.listBox1_SelectedIndexChanged);
            // 
            // btn_ProgramVerify
            // 
            this.btn_ProgramVerify.Enabled = false;
            this.btn_ProgramVerify.Location = new System.Drawing.Point(384, 3);
            this.btn_ProgramVerify.Name = "btn_ProgramVerify";
            this.btn_ProgramVerify.Size = new System.Drawing.Size(100, 25);
            this.btn_ProgramVerify.TabIndex = 1;
            this.btn_ProgramVerify.Text = "Program";
            this.btn_ProgramVerify.UseVisualStyleBackColor = true;
            this.btn_ProgramVerify.Click += new System.EventHandler(this.btn_ProgramVerify_Click);
            // 
            // btn_OpenHexFile
            // 
            this.btn_OpenHexFile.Location = new System.Drawing.Point(0, 3);
            this.btn_OpenHexFile.Name = "btn_OpenHexFile";
            this.btn_OpenHexFile.Size = new System.Drawing.Size(100, 25);
            this.btn_OpenHexFile.TabIndex = 3;
            this.btn_OpenHexFile.Text = "Open Firmware";
            this.btn_OpenHexFile.UseVisualStyleBackColor = true;
            this.btn_OpenHexFile.Click += new System.EventHandler(this.btn_OpenHexFile_Click);
            // 
            // progressBar_Status
            // 
            this.progressBar_Status.BackColor = System.Drawing.SystemColors.ControlLight;
            this.progressBar_Status.Location = new System.Drawing.Point(12, 216);
            this.progressBar_Status.Name = "progressBar_Status";
            this.progressBar_Status.Size = new System.Drawing.Size(678, 19);
            this.progressBar_Status.TabIndex = 29;
            // 
            // tmr_ThreadStatus
            // 
            this.tmr_ThreadStatus.Interval = 1;
            this.tmr_ThreadStatus.Tick += new System.EventHandler(this.tmr_ThreadStatus_Tick);
            // 
            // dialog_ExportHex
            // 
            this.dialog_ExportHex.FileOk += new 
                System.ComponentModel.CancelEventHandler(this.dialog_ExportHex_FileOk);
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.Enabled = false;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.comboBox1.Items.AddRange(new object[] {
            "Select Network Adapter"});
            this.comboBox1.Location = new System.Drawing.Point(6, 20);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(463, 21);
            this.comboBox1.TabIndex = 37;
            this.comboBox1.Tag = "";
            this.comboBox1.SelectedIndexChanged += 
                new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            this.comboBox1.DropDownClosed += 
                new System.EventHandler(this.comboBox1_DropDownClosed);
            this.comboBox1.DropDown += new System.EventHandler(this.comboBox1_DropDown);
            // 
            // comboBox_COM
            // 
            this.comboBox_COM.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_COM.Enabled = false;
            this.comboBox_COM.FormattingEnabled = true;
            this.comboBox_COM.Items.AddRange(new object[] {
            "Select COM Port"});
            this.comboBox_COM.Location = new System.Drawing.Point(6, 22);
            this.comboBox_COM.MaxDropDownItems = 20;
            this.comboBox_COM.Name = "comboBox_COM";
            this.comboBox_COM.Size = new System.Drawing.Size(232, 21);
            this.comboBox_COM.TabIndex = 41;
            this.comboBox_COM.SelectedIndexChanged += 
                new System.EventHandler(this.comboBox_COM_SelectedIndexChanged);
            this.comboBox_COM.DropDown += new System.EventHandler(this.comboBox_COM_DropDown);
            // 
            // btn_FindDev
            // 
            this.btn_FindDev.Enabled = false;
            this.btn_FindDev.Location = new System.Drawing.Point(192, 3);
            this.btn_FindDev.Name = "btn_FindDev";
            this.btn_FindDev.Size = new System.Drawing.Size(100, 25);
            this.btn_FindDev.TabIndex = 0;
            this.btn_FindDev.Text = "Find Device";
            this.btn_FindDev.UseVisualStyleBackColor = true;
            this.btn_FindDev.Click += new System.EventHandler(this.btn_FindDev_Click);
            // 
            // radioButton_USB
            // 
            this.radioButton_USB.AutoSize = true;
            this.radioButton_USB.Enabled = false;
            this.radioButton_USB.Location = new System.Drawing.Point(86, 19);
            this.radioButton_USB.Name = "radioButton_USB";
            this.radioButton_USB.Padding = new System.Windows.Forms.Padding(5);
            this.radioButton_USB.Size = new System.Drawing.Size(60, 27);
            this.radioButton_USB.TabIndex = 39;
            this.radioButton_USB.TabStop = true;
            this.radioButton_USB.Text = "USB";
            this.radioButton_USB.UseVisualStyleBackColor = true;
            this.radioButton_USB.CheckedChanged += 
                new System.EventHandler(this.radioButton_USB_CheckedChanged);
            // 
            // radioButton_ETH
            // 
            this.radioButton_ETH.AutoSize = true;
            this.radioButton_ETH.Enabled = false;
            this.radioButton_ETH.Location = new System.Drawing.Point(21, 20);
            this.radioButton_ETH.Name = "radioButton_ETH";
            this.radioButton_ETH.Padding = new System.Windows.Forms.Padding(5);
            this.radioButton_ETH.Size = new System.Drawing.Size(59, 27);
            this.radioButton_ETH.TabIndex = 40;
            this.radioButton_ETH.TabStop = true;
            this.radioButton_ETH.Text = "LAN";
            this.radioButton_ETH.UseVisualStyleBackColor = true;
            this.radioButton_ETH.CheckedChanged += 
                new System.EventHandler(this.radioButton_ETH_CheckedChanged);
            // 
            // radioButton_COM
            // 
            this.radioButton_COM.AutoSize = true;
            this.radioButton_COM.Enabled = false;
            this.radioButton_COM.Location = new System.Drawing.Point(152, 19);
            this.radioButton_COM.Name = "radioButton_COM";
            this.radioButton_COM.Padding = new System.Windows.Forms.Padding(5);
            this.radioButton_COM.Size = new System.Drawing.Size(62, 27);
            this.radioButton_COM.TabIndex = 38;
            this.radioButton_COM.TabStop = true;
            this.radioButton_COM.Text = "COM";
            this.radioButton_COM.UseVisualStyleBackColor = true;
            this.radioButton_COM.CheckedChanged += 
                new System.EventHandler(this.radioButton_COM_CheckedChanged);
            // 
            // groupBox_interface
            // 
            this.groupBox_interface.Controls.Add(this.radioButton_COM);
            this.groupBox_interface.Controls.Add(this.radioButton_ETH);
            this.groupBox_interface.Controls.Add(this.radioButton_USB);
            this.groupBox_interface.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.groupBox_interface.Location = new System.Drawing.Point(210, 58);
            this.groupBox_interface.Name = "groupBox_interface";
            this.groupBox_interface.Size = new System.Drawing.Size(225, 60);
            this.groupBox_interface.TabIndex = 47;
            this.groupBox_interface.TabStop = false;
            this.groupBox_interface.Text = "INTERFACE";
            // 
            // groupBox_ETH
            // 
            this.groupBox_ETH.Controls.Add(this.comboBox1);
            this.groupBox_ETH.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.groupBox_ETH.Location = new System.Drawing.Point(210, 150);
            this.groupBox_ETH.Name = "groupBox_ETH";
            this.groupBox_ETH.Size = new System.Drawing.Size(480, 60);
            this.groupBox_ETH.TabIndex = 50;
            this.groupBox_ETH.TabStop = false;
            this.groupBox_ETH.Text = "NETWORK ADAPTER";
            // 
            // groupBox_COM
            // 
            this.groupBox_COM.Controls.Add(this.comboBox_COM);
            this.groupBox_COM.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, 
                System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.groupBox_COM.Location = new System.Drawing.Point(441, 58);
            this.groupBox_COM.Name = "groupBox_COM";
            this.groupBox_COM.Size = new System.Drawing.Size(249, 60);
            this.groupBox_COM.TabIndex = 51;
            this.groupBox_COM.TabStop = false;
            this.groupBox_COM.Text = "COM Port";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btn_exit);
            this.panel1.Controls.Add(this.btn_FindDev);
            this.panel1.Controls.Add(this.btn_OpenHexFile);
            this.panel1.Controls.Add(this.btn_ProgramVerify);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(678, 40);
            this.panel1.TabIndex = 1;
            // 
            // btn_exit
            // 
            this.btn_exit.Location = new System.Drawing.Point(576, 3);
            this.btn_exit.Name = "btn_exit";
            this.btn_exit.Size = new System.Drawing.Size(100, 25);
            this.btn_exit.TabIndex = 2;
            this.btn_exit.Text = "Exit";
            this.btn_exit.UseVisualStyleBackColor = true;
            this.btn_exit.Click += new System.EventHandler(this.btn_exit_Click);
            // 
            // tmr_RetryTimer
            // 
            this.tmr_RetryTimer.Enabled = true;
            this.tmr_RetryTimer.Tick += new System.EventHandler(this.tmr_RetryTimer_Tick);
            // 
            // groupBox_deviceInfo
            // 
            this.groupBox_deviceInfo.Controls.Add(this.textBox_device_bl);
            this.groupBox_deviceInfo.Controls.Add(this.label1);
            this.groupBox_deviceInfo.Controls.Add(this.textBox_device_date);
            this.groupBox_deviceInfo.Controls.Add(this.textBox_device_fw);
            this.groupBox_deviceInfo.Controls.Add(this.textBox_device_hw);
            this.groupBox_deviceInfo.Controls.Add(this.label_device_date);
            this.groupBox_deviceInfo.Controls.Add(this.label_device_fw);
            this.groupBox_deviceInfo.Controls.Add(this.label_device_hw);
            this.groupBox_deviceInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.groupBox_deviceInfo.Location = new System.Drawing.Point(12, 241);
            this.groupBox_deviceInfo.Name = "groupBox_deviceInfo";
            this.groupBox_deviceInfo.Size = new System.Drawing.Size(192, 181);
            this.groupBox_deviceInfo.TabIndex = 53;
            this.groupBox_deviceInfo.TabStop = false;
            this.groupBox_deviceInfo.Text = "Device Info";
            // 
            // textBox_device_bl
            // 
            this.textBox_device_bl.BackColor = System.Drawing.SystemColors.Control;
            this.textBox_device_bl.Location = new System.Drawing.Point(69, 19);
            this.textBox_device_bl.Name = "textBox_device_bl";
            this.textBox_device_bl.ReadOnly = true;
            this.textBox_device_bl.Size = new System.Drawing.Size(100, 20);
            this.textBox_device_bl.TabIndex = 60;
            this.textBox_device_bl.Tag = "";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.label1.Location = new System.Drawing.Point(13, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 13);
            this.label1.TabIndex = 59;
            this.label1.Text = "BL Rev:";
            // 
            // textBox_device_date
            // 
            this.textBox_device_date.BackColor = System.Drawing.SystemColors.Control;
            this.textBox_device_date.Location = new System.Drawing.Point(14, 144);
            this.textBox_device_date.Name = "textBox_device_date";
            this.textBox_device_date.ReadOnly = true;
            this.textBox_device_date.Size = new System.Drawing.Size(155, 20);
            this.textBox_device_date.TabIndex = 58;
            // 
            // textBox_device_fw
            // 
            this.textBox_device_fw.BackColor = System.Drawing.SystemColors.Control;
            this.textBox_device_fw.Location = new System.Drawing.Point(69, 81);
            this.textBox_device_fw.Name = "textBox_device_fw";
            this.textBox_device_fw.ReadOnly = true;
            this.textBox_device_fw.Size = new System.Drawing.Size(100, 20);
            this.textBox_device_fw.TabIndex = 57;
            // 
            // textBox_device_hw
            // 
            this.textBox_device_hw.BackColor = System.Drawing.SystemColors.Control;
            this.textBox_device_hw.Location = new System.Drawing.Point(69, 50);
            this.textBox_device_hw.Name = "textBox_device_hw";
            this.textBox_device_hw.ReadOnly = true;
            this.textBox_device_hw.Size = new System.Drawing.Size(100, 20);
            this.textBox_device_hw.TabIndex = 54;
            // 
            // label_device_date
            // 
            this.label_device_date.AutoSize = true;
            this.label_device_date.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.label_device_date.Location = new System.Drawing.Point(13, 115);
            this.label_device_date.Name = "label_device_date";
            this.label_device_date.Size = new System.Drawing.Size(72, 13);
            this.label_device_date.TabIndex = 56;
            this.label_device_date.Text = "Release Date";
            // 
            // label_device_fw
            // 
            this.label_device_fw.AutoSize = true;
            this.label_device_fw.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.label_device_fw.Location = new System.Drawing.Point(13, 84);
            this.label_device_fw.Name = "label_device_fw";
            this.label_device_fw.Size = new System.Drawing.Size(50, 13);
            this.label_device_fw.TabIndex = 55;
            this.label_device_fw.Text = "FW Rev:";
            // 
            // label_device_hw
            // 
            this.label_device_hw.AutoSize = true;
            this.label_device_hw.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.label_device_hw.Location = new System.Drawing.Point(13, 53);
            this.label_device_hw.Name = "label_device_hw";
            this.label_device_hw.Size = new System.Drawing.Size(52, 13);
            this.label_device_hw.TabIndex = 54;
            this.label_device_hw.Text = "HW Rev:";
            // 
            // groupBox_info
            // 
            this.groupBox_info.BackColor = System.Drawing.SystemColors.ControlLight;
            this.groupBox_info.Controls.Add(this.listBox1);
            this.groupBox_info.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, 
                System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.groupBox_info.Location = new System.Drawing.Point(210, 241);
            this.groupBox_info.Name = "groupBox_info";
            this.groupBox_info.Size = new System.Drawing.Size(480, 181);
            this.groupBox_info.TabIndex = 54;
            this.groupBox_info.TabStop = false;
            this.groupBox_info.Text = "Process Information";
            // 
            // groupBox_fileInfo
            // 
            this.groupBox_fileInfo.Controls.Add(this.textBox_file_date);
            this.groupBox_fileInfo.Controls.Add(this.textBox_file_fw);
            this.groupBox_fileInfo.Controls.Add(this.textBox_file_hw);
            this.groupBox_fileInfo.Controls.Add(this.label_file_date);
            this.groupBox_fileInfo.Controls.Add(this.label_file_fw);
            this.groupBox_fileInfo.Controls.Add(this.label_file_hw);
            this.groupBox_fileInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.groupBox_fileInfo.Location = new System.Drawing.Point(12, 58);
            this.groupBox_fileInfo.Name = "groupBox_fileInfo";
            this.groupBox_fileInfo.Size = new System.Drawing.Size(192, 152);
            this.groupBox_fileInfo.TabIndex = 55;
            this.groupBox_fileInfo.TabStop = false;
            this.groupBox_fileInfo.Text = "File Info";
            // 
            // textBox_file_date
            // 
            this.textBox_file_date.BackColor = System.Drawing.SystemColors.Control;
            this.textBox_file_date.Location = new System.Drawing.Point(14, 116);
            this.textBox_file_date.Name = "textBox_file_date";
            this.textBox_file_date.ReadOnly = true;
            this.textBox_file_date.Size = new System.Drawing.Size(155, 20);
            this.textBox_file_date.TabIndex = 58;
            // 
            // textBox_file_fw
            // 
            this.textBox_file_fw.BackColor = System.Drawing.SystemColors.Control;
            this.textBox_file_fw.Location = new System.Drawing.Point(69, 53);
            this.textBox_file_fw.Name = "textBox_file_fw";
            this.textBox_file_fw.ReadOnly = true;
            this.textBox_file_fw.Size = new System.Drawing.Size(100, 20);
            this.textBox_file_fw.TabIndex = 57;
            // 
            // textBox_file_hw
            // 
            this.textBox_file_hw.BackColor = System.Drawing.SystemColors.Control;
            this.textBox_file_hw.Location = new System.Drawing.Point(69, 22);
            this.textBox_file_hw.Name = "textBox_file_hw";
            this.textBox_file_hw.ReadOnly = true;
            this.textBox_file_hw.Size = new System.Drawing.Size(100, 20);
            this.textBox_file_hw.TabIndex = 54;
            // 
            // label_file_date
            // 
            this.label_file_date.AutoSize = true;
            this.label_file_date.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.label_file_date.Location = new System.Drawing.Point(13, 87);
            this.label_file_date.Name = "label_file_date";
            this.label_file_date.Size = new System.Drawing.Size(72, 13);
            this.label_file_date.TabIndex = 56;
            this.label_file_date.Text = "Release Date";
            // 
            // label_file_fw
            // 
            this.label_file_fw.AutoSize = true;
            this.label_file_fw.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.label_file_fw.Location = new System.Drawing.Point(13, 56);
            this.label_file_fw.Name = "label_file_fw";
            this.label_file_fw.Size = new System.Drawing.Size(50, 13);
            this.label_file_fw.TabIndex = 55;
            this.label_file_fw.Text = "FW Rev:";
            // 
            // label_file_hw
            // 
            this.label_file_hw.AutoSize = true;
            this.label_file_hw.Font = new System.Drawing.Font("Microsoft Sans Serif", 
                8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 
                ((System.Byte)(204)));
            this.label_file_hw.Location = new System.Drawing.Point(13, 25);
            this.label_file_hw.Name = "label_file_hw";
            this.label_file_hw.Size = new System.Drawing.Size(52, 13);
            this.label_file_hw.TabIndex = 54;
            this.label_file_hw.Text = "HW Rev:";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLight;
            this.ClientSize = new System.Drawing.Size(703, 435);
            this.Controls.Add(this.groupBox_fileInfo);
            this.Controls.Add(this.groupBox_info);
            this.Controls.Add(this.groupBox_deviceInfo);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.groupBox_COM);
            this.Controls.Add(this.groupBox_ETH);
            this.Controls.Add(this.groupBox_interface);
            this.Controls.Add(this.progressBar_Status);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(711, 469);
            this.MinimumSize = new System.Drawing.Size(711, 469);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VELBETOR Bootloader";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.SizeChanged += new System.EventHandler(this.Form1_SizeChanged);
            this.FormClosing += 
                new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.groupBox_interface.ResumeLayout(false);
            this.groupBox_interface.PerformLayout();
            this.groupBox_ETH.ResumeLayout(false);
            this.groupBox_COM.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.groupBox_deviceInfo.ResumeLayout(false);
            this.groupBox_deviceInfo.PerformLayout();
            this.groupBox_info.ResumeLayout(false);
            this.groupBox_fileInfo.ResumeLayout(false);
            this.groupBox_fileInfo.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        // When the Program button is pushed, the suspended program thread is resumed
        private void btn_ProgramVerify_Click(object sender, System.EventArgs e)
        {
            // Set the flag to indicate that Program sequence was triggered by user                   
            Module1.bl_no_resp = 1;
            
            // Find Device button should be disabled while the programming sequence is progressing
            btn_FindDev.Enabled = false;

            // Initiate the program sequence here
            if (ProgramThread.ThreadState == ThreadState.Suspended)
                ProgramThread.Resume();
        }

        // MultiImageThreadStart
        // A. Create MultiImageThread and start it
        // This function is called by the Find Device button when multiple images are used.
        void MultiImageThreadStart()
        {
            // Cleared so that Find Device clears the bootloader revision box the next time unless
            // this run programs successfully.
            Module1.bl_FirstRunAfterFWLoad = false;
            // Ends any earlier multi-image run and its program thread before a new one starts, so
            // only one of each runs at a time.
            MultiImageThreadAbort();
            MultiImageThread = new Thread(new ThreadStart(MultiImageThreadBody));
            MultiImageThread.Start(); 
        }

        // MultiImageThreadBody
        // A. Program region 0, 1, ... in turn, each by a program thread that is started and joined
        // B. Stop at the first region that does not end in "Programming Complete"
        void MultiImageThreadBody()
        {
            // For a file with three images, regions 0, 1 and 2 are programmed in that order, each
            // only after the one before reached PROGRAMMING_COMPLETE.
            byte region;

            // memoryRegionsDetected is the image count set by LoadFirmwareFile (1 to 6).
            for (region = 0; region < memoryRegionsDetected; region++)
            {
                // ProgramThreadStart touches controls and timers, so it must run on the UI thread;
                // Invoke blocks this thread until it returns.
                Invoke(new System.Windows.Forms.MethodInvoker(delegate
                {
                    // ProgramThreadStart resets bl_no_resp, but Program is pressed only once
                    int programPressed = Module1.bl_no_resp;
                    // On the first region bl_no_resp is 0 after the abort, so the program thread
                    // waits for the Program button; restoring the saved value lets later regions
                    // start without another press.
                    ProgramThreadStart(region);
                    Module1.bl_no_resp = programPressed;
                }));
                // Waits for the region's program thread to end, either by finishing or by being
                // aborted.
                ProgramThread.Join();

                // A device that was not found leaves ProgramThreadResults at ERR_NONE, so that
                // also stops the loop.
                if (ProgramThreadResults != PROGRAMMING_COMPLETE)
                    break;
            }
        }

        /// <summary>
        /// Stops the multi-image thread and any program thread it started, and writes "Aborted"
        /// only if the multi-image thread was still running.
        /// </summary>
        void MultiImageThreadAbort()
        {
            // Aborting the current program thread first lets the multi-image thread's Join return.
            ProgramThreadAbort();
 
            if ((MultiImageThread != null) && MultiImageThread.IsAlive)
            {
                // Resumed first because Thread.Abort on a suspended thread throws
                // ThreadStateException in the caller.
                if (MultiImageThread.ThreadState == ThreadState.Suspended)
                    MultiImageThread.Resume();
                MultiImageThread.Abort();
                // Waits until the aborted thread has really ended before the form continues.
                MultiImageThread.Join();

                enablePrint = true;
                if (enablePrint == true)
                {
                    listBox1.Items.Add("Aborted");
                    listBox1.SelectedIndex = listBox1.Items.Count - 1;
                    enablePrint = false;
                }
            }
            // A second pass ends any program thread the multi-image thread started before it was
            // aborted.
            ProgramThreadAbort();         
        }


        // AbortThread
        //      1. Abort the program thread.
        unsafe void ProgramThreadAbort()
        {
            // Also resets the buttons, so after any abort Find Device is usable and Program is
            // not.
            Module1.bl_no_resp = 0;
            btn_FindDev.Enabled = true;
            btn_ProgramVerify.Enabled = false;

            // udeventresult and bl_no_resp are held at 0 and 1 while the thread is being torn
            // down, then set to 1 and 0 at the end.
            Module1.udeventresult = 0;
            Module1.bl_no_resp = 1;

            // Abort Program Thread
            if((ProgramThread != null) && ProgramThread.IsAlive)
            {
                // CancelIo is issued on each HID handle that is open, and the handle is marked
                // closed, so that a worker blocked in WriteFile or ReadFile can return.
                if (Module1.hInterruptEvent != INVALID_HANDLE_VALUE)
                {
		            Module1.CancelIo(Module1.hInterruptEvent);
		            Module1.hInterruptEvent = INVALID_HANDLE_VALUE;
                }

                if (Module1.hInterruptEventRead != INVALID_HANDLE_VALUE)
                {
                    Module1.CancelIo(Module1.hInterruptEventRead);
		            Module1.hInterruptEventRead = INVALID_HANDLE_VALUE;
                }

                // A thread waiting for the Program button is suspended; Abort throws on a
                // suspended thread, so it is resumed first.
                if (ProgramThread.ThreadState == ThreadState.Suspended)
                    ProgramThread.Resume();
                // Join after Abort makes sure the old thread has left SendPacket before a new one
                // opens the connection.
                ProgramThread.Abort();
                ProgramThread.Join();

                enablePrint = true;
                if (enablePrint == true)
                {
                    listBox1.Items.Add("Aborted");
                    listBox1.SelectedIndex = listBox1.Items.Count - 1;
                    enablePrint = false;
                }
            }

            // bl_no_resp ends at 0, which makes the next program thread suspend and wait for the
            // Program button.
            Module1.udeventresult = 1;
            Module1.bl_no_resp = 0;
          

        }

        // ProgramThreadStart
        // A. Abort the program thread
        // B. Create a new program thread for the region, start it and the status timer
        void ProgramThreadStart(byte region = 0)
        {
            // Only one program thread may own the connection and the result fields at a time, so
            // any earlier one is ended first.
            ProgramThreadAbort();

            // The thread reads the chosen interface from here, not from the controls
            selectedInterface = radioButton_USB.Checked ? INTERFACE_USB :
                (radioButton_COM.Checked ? INTERFACE_COM : INTERFACE_LAN);
            // For USB selectedConnection is not used; the HID device is found by DeviceIDToFind
            // instead.
            selectedConnection = (selectedInterface == INTERFACE_COM) ? comboBox_COM.Text : comboBox1.Text;
            // Passed through this field because ThreadStart takes no argument; ProgramThreadBody
            // copies it on entry.
            currentRegion = region;
            // Cleared so that the timer does not report a result left over from an earlier run.
            ProgramThreadResults = ERR_NONE;

            // The new thread starts right away; its search for the device does not wait for the
            // Program button.
            ProgramThread = new Thread(new ThreadStart(ProgramThreadBody));
            ProgramThread.Start();
            // Starts the 1 ms timer that shows progress and results; ProgramThreadBody never
            // touches the progress bar itself.
            tmr_ThreadStatus.Start();
        }

        // ProgramThreadBody
        // A. Find the device: QUERY over the chosen interface until it answers or 50 ticks pass
        // B. Show the device and wait for the Program button
        // C. Erase, program and verify the region; the timer shows the results
        unsafe void ProgramThreadBody()
        {
            // Kept in a local because currentRegion is changed by the next ProgramThreadStart in a
            // multi-image run.
            byte region = currentRegion;
            // One 64-byte buffer is reused for every answer; SendPacket fills it and checks byte
            // 0.
            byte[] answer = new byte[bytesPerPacket];
            byte[] packet;
            bool success = false;
            uint offset, count, length, crc;
            byte* image;

            // A new search replaces the connection of the last one
            CloseInterface();
            // The retry timer counts this field up on every tick. With the timer's default
            // interval of 100 ms, 50 ticks is about five seconds of retries.
            Module1.retry_timer_expired = 0;
            // Each attempt reopens the interface if needed and sends QUERY; a failed attempt waits
            // 100 ms, so at most a few dozen attempts fit in the 50 ticks.
            while (!success && Module1.retry_timer_expired < 50)
            {
                // OpenInterface is called again on every attempt, so a device plugged in during
                // the search is picked up without restarting.
                success = OpenInterface() && SendPacket(NewPacket(CMD_QUERY, 0, 0), answer);
                if (!success)
                    Thread.Sleep(100);
            }

            // A device that never answered leaves ProgramThreadResults at ERR_NONE, so the timer
            // reports nothing and only this message is shown.
            if (!success)
            {
                CloseInterface();
                Invoke(new System.Windows.Forms.MethodInvoker(delegate
                {
                    ShowMessage("Device Not Found");
                    btn_OpenHexFile.Enabled = true;
                    radioButton_COM.Enabled = true;
                    radioButton_ETH.Enabled = true;
                    radioButton_USB.Enabled = true;
                    comboBox_COM.Enabled = radioButton_COM.Checked;
                    comboBox1.Enabled = radioButton_ETH.Checked;
                }));
                return;
            }

            // Controls belong to the UI thread, so the QUERY answer is shown through Invoke, which
            // also waits for it to finish.
            Invoke(new System.Windows.Forms.MethodInvoker(delegate
            {
                // QUERY answer layout: bytes 1-2 bootloader revision, 3-4 hardware revision, 5-6
                // firmware revision, 7-10 release date; each revision is shown as major.minor, for
                // example 2 and 5 as "2.5".
                textBox_device_bl.Text = answer[1] + "." + answer[2];
                textBox_device_hw.Text = answer[3] + "." + answer[4];
                textBox_device_fw.Text = answer[5] + "." + answer[6];
                // DeviceAttached sets the USB_FOUND state that lets the status timer act on the
                // results below.
                textBox_device_date.Text = ReleaseDate(answer, 7);
                DeviceAttached();
                listBox1.Items.Add("Press Button Program");
                listBox1.SelectedIndex = listBox1.Items.Count - 1;
                btn_ProgramVerify.Enabled = true;
            }));

            // btn_ProgramVerify_Click resumes the thread, unless Program was pressed already
            if (Module1.bl_no_resp != 1)
                Thread.CurrentThread.Suspend();

            // The image buffer and its size come from the region filled by LoadFirmwareFile.
            image = getMemoryRegion(region);
            length = memoryRegions[region].Size;

            // ERASE succeeds only when the device echoes the command and reports status 0 in byte
            // 1.
            success = SendPacket(NewPacket(CMD_ERASE, region, 0), answer) && (answer[1] == 0);
            if (success)
            {
                enablePrint = true;
                // The value 6 tells the status timer that erasing is done; enablePrint, set just
                // above, lets the timer print the two matching lines once.
                ProgramThreadResults = 6;
            }

            // Stops at the first failed chunk; success then stays false for the CRC step below.
            for (offset = 0; success && (offset < length); offset = offset + count)
            {
                // For a 130-byte image the chunks are 56, 56 and 18 bytes at offsets 0, 56 and
                // 112.
                count = Math.Min(length - offset, BYTES_PER_PROGRAM_PACKET);
                packet = NewPacket(CMD_PROGRAM, region, offset);
                // Byte 6 holds the chunk length; bytes 2-5 already hold the offset written by
                // NewPacket.
                packet[6] = (byte)count;
                // The chunk goes to bytes 8 onward, so the longest chunk of 56 ends exactly at
                // byte 63.
                Marshal.Copy((IntPtr)(image + offset), packet, 8, (int)count);
                success = SendPacket(packet, answer) && (answer[1] == 0);
                // After each chunk the progress is the share of the image sent so far: 130 bytes
                // give 43.08, 86.15 and then 100.
                progressStatus = (offset + count) * 100.0f / length;
            }

            // Sets the Module1 CRC parameters to CRC-16 with polynomial 0x1021, width 16 and
            // initial value 0xFFFF, unreflected and without final xor.
            setup_crcCCITT16();
            crc = crcbitbybitfast(image, length);
            // The CRC command carries the image length as its number, and the device answers with
            // its own CRC in bytes 2-3, low byte first. Because of the && chain nothing is sent
            // when an earlier step failed.
            success = success && SendPacket(NewPacket(CMD_CRC, region, length), answer) &&
                (answer[1] == 0) && ((answer[2] | (answer[3] << 8)) == crc);

            // A successful run keeps the bootloader revision box filled on the next Find Device.
            if (success)
                Module1.bl_FirstRunAfterFWLoad = true;
            // Set last, so the timer sees PROGRAMMING_COMPLETE only after the CRC matched;
            // MultiImageThreadBody reads the same field after Join.
            ProgramThreadResults = success ? PROGRAMMING_COMPLETE : ERR_USB_PROGRAM;
        }

        // A command: byte 0 the command, byte 1 the region, bytes 2-5 a number (little-endian)
        byte[] NewPacket(byte command, byte region, uint number)
        {
            // The array starts zeroed, so bytes 6 and beyond are 0 unless the caller fills them.
            byte[] packet = new byte[bytesPerPacket];

            packet[0] = command;
            packet[1] = region;
            // For example offset 112 writes 0x70, 0x00, 0x00, 0x00 into bytes 2-5.
            BitConverter.GetBytes(number).CopyTo(packet, 2);
            return packet;
        }

        // SendPacket
        // Sends one command over the chosen interface and reads its answer into answer. Returns
        // true when the answer to that command came.
        unsafe bool SendPacket(byte[] packet, byte[] answer)
        {
            // Receives the byte count from WriteFile and ReadFile; only the HID path checks it.
            uint n = 0;
            int received;
            // Copied to a local so that its address can be passed to ReadCommBlock and
            // ReceiveData.
            void* h = hComDev;
            byte[] report;
            IPEndPoint sender = null;

            // Each branch writes the answer into answer; failures of the transport return false
            // before the echo check.
            if (selectedInterface == INTERFACE_LAN)
            {
                if (udpClient == null)
                    return false;
                try
                {
                    // The first QUERY goes to the subnet broadcast address on LAN_PORT.
                    udpClient.Send(packet, packet.Length, deviceEndPoint);
                    // ReceiveTimeout of 500 ms makes a missing answer throw SocketException, which
                    // returns false.
                    report = udpClient.Receive(ref sender);
                }
                catch (SocketException)
                {
                    return false;
                }
                // The first answer's sender is the device; later packets go to it
                deviceEndPoint = sender;
                // A shorter datagram fills only its own length; the rest of answer keeps what it
                // held before.
                Array.Copy(report, answer, Math.Min(report.Length, answer.Length));
            }
            else if (selectedInterface == INTERFACE_COM)
            {
                fixed (byte* p = packet, a = answer)
                {
                    // Writes the whole 64-byte packet; a failed write counts as no answer.
                    if (Module1.WriteFile(h, p, bytesPerPacket, &n, null) == 0)
                        return false;
                    // The first block tells whether the device answers; ReceiveData reads the rest
                    received = ReadCommBlock(&h, (sbyte*)a, bytesPerPacket);
                    if (received == 0)
                        return false;
                    // Keeps reading until all 64 bytes of the answer have come in, for example 44
                    // more after a first block of 20.
                    ReceiveData(&h, (sbyte*)a + received, bytesPerPacket - received);
                }
            }
            else
            {
                // A HID report: report ID 0, then the packet
                report = new byte[bytesPerPacket + 1];
                // Index 0 stays 0 as the report ID; the packet fills indexes 1-64.
                packet.CopyTo(report, 1);
                fixed (byte* r = report)
                {
                    // The same buffer is reused for the answer; only a full 65-byte report read
                    // back counts as an answer.
                    if ((Module1.WriteFile(Module1.hInterruptEvent, r, (uint)report.Length, &n, null) == 0) ||
                        (Module1.ReadFile(Module1.hInterruptEventRead, r, (uint)report.Length, &n, null) == 0) ||
                        (n != report.Length))
                        return false;
                }
                // Drops the report ID so answer has the same layout on every interface.
                Array.Copy(report, 1, answer, 0, bytesPerPacket);
            }

            // The device echoes the command byte in byte 0; any other value means this answer does
            // not belong to the command sent.
            return answer[0] == packet[0];
        }

        // OpenInterface
        // Opens the chosen interface, unless it is open: the HID interface of DeviceIDToFind, the
        // COM port, or a UDP socket on the network adapter that broadcasts to its subnet.
        unsafe bool OpenInterface()
        {
            // Holds "\\.\" plus the port name as a NUL-terminated ASCII string, the form
            // CreateFileA accepts for any COM port number.
            byte[] name;
            byte[] broadcast;
            byte[] mask;
            int i;
            UnicastIPAddressInformation address = null;

            // For LAN the open state is udpClient itself: if it exists already nothing is created
            // and true is returned.
            if (selectedInterface == INTERFACE_LAN)
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters are matched by name, the same names comboBox1_DropDown lists; an
                    // adapter without an IPv4 address leaves address null.
                    if ((udpClient == null) && (adapter.Name == selectedConnection))
                        address = AdapterIPv4Address(adapter);
                }
                if (address != null)
                {
                    // Binds to that adapter's address with port 0, so the system picks a free
                    // local port and replies come back to it.
                    udpClient = new UdpClient(new IPEndPoint(address.Address, 0));
                    udpClient.EnableBroadcast = true;
                    // Bounds each Receive in SendPacket to 500 ms.
                    udpClient.Client.ReceiveTimeout = 500;
                    // The subnet broadcast address: address | ~mask
                    broadcast = address.Address.GetAddressBytes();
                    mask = address.IPv4Mask.GetAddressBytes();
                    for (i = 0; i < broadcast.Length; i++)
                        broadcast[i] = (byte)(broadcast[i] | ~mask[i]);
                    deviceEndPoint = new IPEndPoint(new IPAddress(broadcast), LAN_PORT);
                }
                // False when the chosen adapter no longer exists or has no IPv4 address, which
                // makes the caller retry.
                return udpClient != null;
            }

            if (selectedInterface == INTERFACE_COM)
            {
                // The port is opened only once and stays open until CloseInterface.
                if (hComDev == INVALID_HANDLE_VALUE)
                {
                    name = System.Text.Encoding.ASCII.GetBytes("\\\\.\\" + selectedConnection + "\0");
                    fixed (byte* p = name)
                    {
                        // Share mode 0 opens the port without sharing, so a port already in use by
                        // another program fails to open and the search retries.
                        hComDev = Module1.CreateFileA((sbyte*)p, GENERIC_READ | GENERIC_WRITE, 0, null,
                            OPEN_EXISTING, 0, null);
                    }
                }
                // Success is judged only by the handle; the port's baud rate and timeouts are not
                // set here.
                return hComDev != INVALID_HANDLE_VALUE;
            }

            // The HID handles are opened only when the read handle is closed and the device path
            // was found again just now.
            if ((Module1.hInterruptEventRead == INVALID_HANDLE_VALUE) && FindHidInterface())
            {
                // gp_dev_path points at SP_DEVICE_INTERFACE_DETAIL_DATA_A; skipping its 4-byte
                // cbSize gives the device path string.
                Module1.hInterruptEvent = Module1.CreateFileA((sbyte*)((byte*)Module1.gp_dev_path + 4),
                    GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, null, OPEN_EXISTING, 0, null);
                Module1.lErrorCreate = Module1.GetLastError();
                // A second handle for reading, opened the same way but with GENERIC_READ.
                Module1.hInterruptEventRead = Module1.CreateFileA((sbyte*)((byte*)Module1.gp_dev_path + 4),
                    GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, null, OPEN_EXISTING, 0, null);
                Module1.lErrorRW = Module1.GetLastError();
                // Both opens must leave error code 0; otherwise both handles are closed so the
                // next attempt starts clean.
                if (Module1.lErrorRW == 0 && Module1.lErrorCreate == 0)
                    Module1.deviceAttached = 1;
                else
                    CloseInterface();
            }
            // True only while the HID read handle is open.
            return Module1.hInterruptEventRead != INVALID_HANDLE_VALUE;
        }

        // CloseInterface
        // Closes whatever connection is open
        unsafe void CloseInterface()
        {
            // A local copy because CloseConnection takes the address of a handle.
            void* h = hComDev;

            // Closes each of the three kinds of connection that is open, whichever interface is
            // selected now.
            if (h != INVALID_HANDLE_VALUE)
                CloseConnection(&h);
            if (udpClient != null)
                udpClient.Close();
            if (Module1.hInterruptEvent != INVALID_HANDLE_VALUE)
                Module1.CloseHandle(Module1.hInterruptEvent);
            if (Module1.hInterruptEventRead != INVALID_HANDLE_VALUE)
                Module1.CloseHandle(Module1.hInterruptEventRead);

            // Every handle is marked closed afterwards, so OpenInterface opens them again on the
            // next call.
            hComDev = INVALID_HANDLE_VALUE;
            udpClient = null;
            Module1.hInterruptEvent = INVALID_HANDLE_VALUE;
            Module1.hInterruptEventRead = INVALID_HANDLE_VALUE;
        }

        // FindHidInterface
        // Looks for the HID interface whose path holds DeviceIDToFind and keeps its
        // SP_DEVICE_INTERFACE_DETAIL_DATA in Module1.gp_dev_path
        unsafe bool FindHidInterface()
        {
            // Walks every present HID interface and stops at the first whose path contains
            // DeviceIDToFind.
            Guid hidGuid;
            SP_DEVICE_INTERFACE_DATA interfaceData;
            uint index, size = 0;
            void* deviceInfo;
            void* detail;
            bool found = false;

            // The HID class GUID selects which device interfaces SetupDiGetClassDevsA lists.
            Module1.HidD_GetHidGuid(&hidGuid);
            // This device information set is released by SetupDiDestroyDeviceInfoList at the end.
            deviceInfo = Module1.SetupDiGetClassDevsA(&hidGuid, null, null,
                DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            interfaceData.cbSize = (uint)sizeof(SP_DEVICE_INTERFACE_DATA);

            // SetupDiEnumDeviceInterfaces returns 0 once index passes the last interface, which
            // ends the loop with found false.
            for (index = 0; !found && (Module1.SetupDiEnumDeviceInterfaces(deviceInfo, null, &hidGuid,
                index, &interfaceData) != 0); index++)
            {
                // The first call passes no buffer and only reports in size how large the detail
                // data is.
                Module1.SetupDiGetDeviceInterfaceDetailA(deviceInfo, &interfaceData, null, 0, &size, null);
                // Allocated per interface; kept as gp_dev_path when it matches, freed otherwise.
                detail = Module1.malloc((UIntPtr)size);
                // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_A: 8 on 64-bit Windows, 5 on 32-bit
                *(uint*)detail = (uint)((IntPtr.Size == 8) ? 8 : 5);
                // The path follows the 4-byte cbSize; lowercasing it matches the lowercase
                // DeviceIDToFind whatever case the system uses.
                found = (Module1.SetupDiGetDeviceInterfaceDetailA(deviceInfo, &interfaceData, detail,
                    size, null, null) != 0) &&
                    new string((sbyte*)detail + 4).ToLower().Contains(DeviceIDToFind);
                if (found)
                {
                    // gp_dev_path owns its buffer, so the one from an earlier search is freed
                    // before the new one replaces it.
                    Module1.free(Module1.gp_dev_path);
                    Module1.gp_dev_path = detail;
                    Module1.bl_USB_detected = 1;
                }
                else
                {
                    Module1.free(detail);
                }
            }

            // Released whether or not a device was found.
            Module1.SetupDiDestroyDeviceInfoList(deviceInfo);
            return found;
        }

        // ScanForHardwareChanges
        // Asks Windows to enumerate the devices again, so that a newly plugged device is found
        unsafe void ScanForHardwareChanges()
        {
            uint devInst;

            // With a null device ID, CM_Locate_DevNodeA finds the root of the device tree; 0 means
            // success, and re-enumerating from there rescans every device.
            if (Module1.CM_Locate_DevNodeA(&devInst, null, 0) == 0)
                Module1.CM_Reenumerate_DevNode(devInst, 0);
        }

        // SenCMDfinish
        // Sends FINISH over the open connection, if there is one: the device leaves its bootloader
        void SenCMDfinish()
        {
            // The answer is thrown away; a missing connection just makes SendPacket return false.
            SendPacket(NewPacket(CMD_FINISH, 0, 0), new byte[bytesPerPacket]);
        }

        ////////////////////////////////////////////////////////////////////////
        /// Event Handlings
        ////////////////////////////////////////////////////////////////////////
        // WndProc
        // A. This method handles WM_DEVICECHANGE message. The Window messages is intercepted
        //    by testing (m.Msg == WM_DEVICECHANGE)
        // B. When there is a change with USB device, MyCallBackOnWM_DEVICECHANGE is called
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {

            // Only arrival, removal and configuration queries reach the callback; other
            // device-change events are ignored.
            if((m.Msg == WM_DEVICECHANGE) && 
               (((int)m.WParam == DBT_DEVICEARRIVAL) ||
                ((int)m.WParam == DBT_DEVICEREMOVEPENDING) ||
                ((int)m.WParam == DBT_DEVICEREMOVECOMPLETE) ||
                ((int)m.WParam == DBT_QUERYCHANGECONFIG)))
                MyCallBackOnWM_DEVICECHANGE(ref m);
             // Every message, device change or not, still goes to the default handling.
             base.WndProc(ref m);/* Pass messages to application */

        }

        // MyCallBackOnWM_DEVICECHANGE
        // A. if device is removed, clear bl_FirstRunAfterFWLoad
        // B. if the boot loader was detected, try to open the device for writing and reading
        // C. report the device as attached or removed
        unsafe void MyCallBackOnWM_DEVICECHANGE(ref System.Windows.Forms.Message m)
        {
            // After removal the next Find Device clears the bootloader revision box.
            if((int)m.WParam == DBT_DEVICEREMOVECOMPLETE)	
            {			
                Module1.bl_FirstRunAfterFWLoad = false;
            }


            void*	h_WriteHandle = INVALID_HANDLE_VALUE;
		    void*	h_ReadHandle = INVALID_HANDLE_VALUE;

            // bl_USB_detected is set by FindHidInterface, so gp_dev_path holds a device path to
            // test.
            if (Module1.bl_USB_detected == 1)
            { // if it's not the first time to detect boot loader 
                // The handles are tested only while Module1 does not already count the device as
                // attached.
                if (Module1.deviceAttached == 0) // if both read and write can be done
                {
                    // Get handles to the device.  At this time, as of firmware revision 0x0100, we have
                    // only one OUT endpoint for our purposes, so we know which endpoint it is.
                    h_WriteHandle = Module1.CreateFileA((sbyte*)((byte*)Module1.gp_dev_path + 4), GENERIC_WRITE, 
                        FILE_SHARE_READ | FILE_SHARE_WRITE, null, 
                        OPEN_EXISTING, 0, null);
                    // Opening both handles and checking the last errors is the test of whether the
                    // device can be written and read now.
                    Module1.lErrorCreate = Module1.GetLastError();
                    // At this time, as of firmware revision 0x0100, we have
                    // only one IN endpoint for our purposes, so we know which endpoint it is.
                    h_ReadHandle = Module1.CreateFileA((sbyte*)((byte*)Module1.gp_dev_path + 4), GENERIC_READ, 
                        FILE_SHARE_READ | FILE_SHARE_WRITE, null, 
                        OPEN_EXISTING, 0, null);
                    Module1.lErrorRW = Module1.GetLastError();
                    // Success reports the device as attached; any error reports it as removed.
                    if (Module1.lErrorRW == 0 && Module1.lErrorCreate == 0)
                    { // if read and write were done without any problem
                        DeviceAttached();
                        Module1.deviceAttached = 1;
                    }
                    else 
                    {
                        Module1.deviceAttached = 0;
                        DeviceRemoved();
                    }
                    // The handles served only for the test; the program thread opens its own in
                    // OpenInterface.
                    Module1.CloseHandle(h_WriteHandle);
                    Module1.CloseHandle(h_ReadHandle);
                }
                
            }
            else 
            { // first bootloader detect is unsuccesful,,device was not attached to PC
                // Until a HID device has been found there is no device path to open, so the device
                // is reported as removed.
                Module1.deviceAttached = 0;
                DeviceRemoved();

                Module1.CloseHandle(h_WriteHandle);
                Module1.CloseHandle(h_ReadHandle);
            }
            

        }

        /// <summary>
        /// Runs on the UI thread, from the program thread's Invoke or from the device-change
        /// callback; it clears the list box and arms the status timer.
        /// </summary>
        void DeviceAttached()
        {
            // Lets DeviceRemoved print its success lines the next time the device goes away.
            deviceAttached = true;

            listBox1.Items.Clear();
            enablePrint = true;
            if (enablePrint == true)
            {
                listBox1.Items.Add("Device attached.");
                listBox1.SelectedIndex = listBox1.Items.Count - 1;
                enablePrint = false;
            }

            btn_OpenHexFile.Enabled = true; 
            // Moves the timer into the state in which it reports program results.
            bootloaderState = BOOTLOADER_STATE_USB_FOUND;
            // Clears any result of an earlier run so the timer does not report it again.
            ProgramThreadResults = ERR_NONE;
            progressStatus = 0;
            enablePrint = true;
        }
        /// <summary>
        /// Reports the device as gone and drops every loaded image, so a new firmware file must be
        /// opened before the next run.
        /// </summary>
        unsafe void DeviceRemoved()
        {
            // The two lines are printed only if the device had been reported as attached before.
            if (deviceAttached)
            {            
                listBox1.Items.Clear();
                enablePrint = true;
                if (enablePrint == true)
                {
                    listBox1.Items.Add("Firmware was updated successfully.");
                    listBox1.SelectedIndex = listBox1.Items.Count - 1;
                    enablePrint = false;
                }
                enablePrint = true;
                if (enablePrint == true)
                {
                    listBox1.Items.Add("Close the program window.");
                    listBox1.SelectedIndex = listBox1.Items.Count - 1;
                    enablePrint = false;
                }

                progressStatus = 0;
                btn_FindDev.Enabled = true;
            }

            // The region loop below frees each image buffer and sets its pointer to null.
            unlockStatus = false;

            byte
                i;

            // Regions 0-5; getMemoryRegion gives null for a region that holds no image.
            for (i = 0; i < 6; i++)
            {
                pData = getMemoryRegion(i);

                if (pData != null)
                {
                    Module1.free(pData);
                    setMemoryRegion(i, null);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread every 1 ms while started; it shows progressStatus and turns
        /// ProgramThreadResults into messages and the next bootloader state.
        /// </summary>
        private void tmr_ThreadStatus_Tick(object sender, System.EventArgs e)
        {
            // A tick that arrives while an earlier one is still running returns at once.
            if (inTimer)
                return;

            inTimer = true;

            // Clamped because the progress bar's Value must not exceed 100.
            if (progressStatus > 100)
                progressStatus = 100;
            // Truncates, so 43.08 shows as 43.
            progressBar_Status.Value = (int)progressStatus;

            // Results are acted on only in the USB_FOUND state. Setting bootloaderState to
            // ERR_UNKNOWN (255) or to the PROGRAMMING_COMPLETE state stops further handling until
            // DeviceAttached sets USB_FOUND again.
            if (bootloaderState == BOOTLOADER_STATE_USB_FOUND)
            {
                // ERR_NONE prints nothing; 6 prints erase and start lines once; the final results
                // print once and then change the state so later ticks skip the switch.
                switch (ProgramThreadResults)
                {
                    case ERR_NONE:
                    break;

                    // Leaving USB_FOUND stops this message from being added again on the next
                    // tick.
                    case PROGRAMMING_COMPLETE:
                    enablePrint = true;
                    if (enablePrint == true)
                    {
                        listBox1.Items.Add("Programming Complete");
                        listBox1.SelectedIndex = listBox1.Items.Count - 1;
                        enablePrint = false;
                    }
                    // The timer keeps running but stays silent until DeviceAttached sets USB_FOUND
                    // again.
                    bootloaderState = BOOTLOADER_STATE_PROGRAMMING_COMPLETE;
                    VerifyThreadResults = ERR_NONE;
                    break;

                    // Printed for a failed erase, program or CRC step alike.
                    case ERR_USB_PROGRAM:
                    enablePrint = true;
                    if (enablePrint == true)
                    {
                        listBox1.Items.Add("Error during the Program/Verify process");
                        listBox1.SelectedIndex = listBox1.Items.Count - 1;
                        enablePrint = false;
                    }
                    // 255 is not a USB_FOUND state, so later ticks skip the switch.
                    bootloaderState = ERR_UNKNOWN;
                    ProgramThreadResults = ERR_UNKNOWN;

                    break;

                    // Written by the program thread after a successful erase; it stays 6 while
                    // chunks are sent.
                    case 6:
                    // enablePrint is true only on the first tick after the thread set it, so both
                    // lines appear once; later ticks find it false and add nothing.
                    if (enablePrint) //erase has ended
                    {
                        if (enablePrint == true)
                        {
                            listBox1.Items.Add("Erase Complete");
                            listBox1.SelectedIndex = listBox1.Items.Count - 1;
                            enablePrint = false;
                        }
                        enablePrint = true;
                    }
                    // enablePrint was set back to true just above so that this second line is also
                    // added once.
                    if (enablePrint == true)
                    {
                        listBox1.Items.Add("Programming Started");
                        listBox1.SelectedIndex = listBox1.Items.Count - 1;
                        enablePrint = false;
                    }

                    break;

                    // Any unknown result is treated as final, and the state leaves USB_FOUND.
                    default:
                    bootloaderState = ERR_UNKNOWN;

                    ProgramThreadResults = ERR_UNKNOWN;
                    break;
                }
            }

            inTimer = false;

        }

        
        /// <summary>
        /// Reads a hex string from its last character to its first, multiplying the weight by 16
        /// each step; "1A" gives 10 × 1 + 1 × 16 = 26.
        /// </summary>
        uint StringToHex(string s)
        {
            char
                c;

            int
                i;

            uint
                value = 0,
                weight = 1;

            // An empty string gives 0.
            for (i = 0; i < s.Length; i++)
            {
                c = s[s.Length - 1 - i];

                // Digits A-F and a-f map to 10-15; any other character is taken as c − '0'.
                if ((c >= 'A') && (c <= 'F'))
                    c = (char)(c - 'A' + 10);
                else if ((c >= 'a') && (c <= 'f'))
                    c = (char)(c - 'a' + 10);
                else
                    c = (char)(c - '0');

                // c is a char here, and the multiply promotes it to uint.
                value = value + c * weight;
                weight = weight * 16;
            }

            return value;
        }

        // resizing listbox1 according to resizing of the program
        private void Form1_SizeChanged(object sender, System.EventArgs e)
        {
            // Keeps fixed margins of 50 and 120 pixels between the list box and the form's edges.
            listBox1.Width = this.Size.Width - 50;
            listBox1.Height = this.Size.Height - 120;

        }

        /// <summary>
        /// Maps a region number to its image buffer; any number past 5 gives null.
        /// </summary>
        unsafe byte* getMemoryRegion(byte region)
        {
            switch (region)
            {
                case 0:
                    return pData0;

                case 1:
                    return pData1;

                case 2:
                    return pData2;

                case 3:
                    return pData3;

                case 4:
                    return pData4;

                case 5:
                    return pData5;
            }

            // Also reached for region numbers 6-255.
            return null;
        }

        /// <summary>
        /// Stores the buffer for regions 0-5; any other number is ignored.
        /// </summary>
        unsafe void setMemoryRegion(byte region, byte* p)
        {
            switch (region)
            {
                case 0:
                    pData0 = p;
                    return;

                case 1:
                    pData1 = p;
                    return;

                case 2:
                    pData2 = p;
                    return;

                case 3:
                    pData3 = p;
                    return;

                case 4:
                    pData4 = p;
                    return;

                case 5:
                    pData5 = p;
                    return;
            }
        }

        /// <summary>
        /// Empties both directions of the port before closing, then returns the CloseHandle result.
        /// </summary>
        unsafe int CloseConnection(void **pComDev)
        {
            // Aborts pending transfers and clears both buffers.
            Module1.PurgeComm(*pComDev, PURGE_RXABORT |
                              PURGE_RXCLEAR | PURGE_TXCLEAR | PURGE_TXABORT);
            return Module1.CloseHandle(*pComDev);
        }

        /// <summary>
        /// Loops until exactly BytesToReceive bytes are in pBuffer; each pass asks only for the
        /// bytes still missing.
        /// </summary>
        unsafe void ReceiveData(void **pComDev, sbyte *pBuffer, int BytesToReceive)
        {
            int
                received;

            received = 0;
            // Asking 64 bytes, a first block of 20 leaves 44 to ask for next.
            while (received != BytesToReceive)
                received = received + ReadCommBlock(pComDev, pBuffer + received, BytesToReceive - received);

        }

        /// <summary>
        /// Reads up to MaxLength bytes of the port into pBuffer and returns how many it read.
        /// </summary>
        unsafe int ReadCommBlock(void **pComDev, sbyte *pBuffer, int MaxLength)
        {
            uint
                read = 0;

            // The ReadFile result is not checked; read starts at 0, so a read that got nothing
            // returns 0.
            Module1.ReadFile(*pComDev, (byte*)pBuffer, (uint)MaxLength, &read, null);
            return (int)read;
        }

        /// <summary>
        /// Maps one ASCII hex digit to its value: 48-57 ('0'-'9') give 0-9, 97-102 and 65-70
        /// ('a'-'f', 'A'-'F') give 10-15, and anything else gives 0, so 'c' (99) gives 12.
        /// </summary>
        byte ConvertCharToDEV_ID(sbyte Char)
        {
            byte
                id;

            if ((Char >= 48) && (Char <= 57))
            {
                id = (byte)(Char - 48);
            }
            else if ((Char >= 97) && (Char <= 102))
            {
                id = (byte)(Char - 97 + 10);
            }
            else if ((Char >= 65) && (Char <= 70))
            {
                id = (byte)(Char - 65 + 10);
            }
            else
            {
                id = 0;
            }

            return id;
        }

        private void btn_Query_Click(object sender, System.EventArgs e)
        {
        }

        private void button1_Click(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Empties the process-information list box.
        /// </summary>
        private void btn_ClearListbox_Click(object sender, System.EventArgs e)
        {
            listBox1.Items.Clear();
        }

        private void listBox1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
        }

        // Abort threads that were initiated by this program before closing the main form
        unsafe private void Form1_FormClosing(object sender, 
            System.Windows.Forms.FormClosingEventArgs e)
        {
            // If a thread was initiated, abort it
            if (ProgramThread != null)
            {
                // Sends FINISH before the thread is stopped, whenever a program thread was ever
                // created.
                SenCMDfinish();

                // A running thread's I/O is cancelled and the thread resumed if suspended, since
                // Abort throws on a suspended thread.
                if (ProgramThread.IsAlive)
                {
		            Module1.udeventresult = 0;
		            Module1.CancelIo(Module1.hInterruptEvent );
		            Module1.CancelIo(Module1.hInterruptEventRead );

                    // Abort here is not followed by Join; MultiImageThreadAbort below joins any
                    // program thread still alive.
                    if (ProgramThread.ThreadState == ThreadState.Suspended)
                        ProgramThread.Resume();
                    ProgramThread.Abort();
                }
            }
            // Stops the multi-image thread too and joins whatever program thread remains before
            // the form closes.
            MultiImageThreadAbort(); 

        }

        /// <summary>
        /// Selects the prompt items of both combo boxes, which runs InterfaceItemSelected with
        /// index 0 and leaves Find Device disabled.
        /// </summary>
        private void Form1_Load(object sender, System.EventArgs e)
        {
            // Initialize ComboBox1
            comboBox1.SelectedIndex = 0;
            // Index 0 of the COM list is the "Select COM Port" prompt.
            comboBox_COM.SelectedIndex = 0;

            // The window title gets the tool's version string with this build number appended.
            int bl_build_number = 2103;
            this.Text = this.Text + " 1.0.0." + bl_build_number;    // BootLoader version

            
        }

        private void dialog_ExportHex_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        /// <summary>
        /// USB needs no port or adapter choice, so Find Device is enabled right away.
        /// </summary>
        private void radioButton_USB_CheckedChanged(object sender, System.EventArgs e)
        {
            btn_FindDev.Enabled = true;
            listBox1.Items.Clear();
            enablePrint = true;
            if (enablePrint == true)
            {
                listBox1.Items.Add("Press Button Find Device");
                listBox1.SelectedIndex = listBox1.Items.Count - 1;
                enablePrint = false;
            }
        }

        /// <summary>
        /// The COM port list is usable only while COM is checked; Find Device waits for a port
        /// other than the prompt.
        /// </summary>
        private void radioButton_COM_CheckedChanged(object sender, System.EventArgs e)
        {
            if (radioButton_COM.Checked)
                comboBox_COM.Enabled = true;
            else
                comboBox_COM.Enabled = false;

            // Disabled until InterfaceItemSelected sees a port past item 0.
            btn_FindDev.Enabled = false;
            listBox1.Items.Clear();
            enablePrint = true;
            if (enablePrint == true)
            {
                listBox1.Items.Add("Select COM Port");
                listBox1.SelectedIndex = listBox1.Items.Count - 1;
                enablePrint = false;
            }
        }

        /// <summary>
        /// Same as COM, for the network adapter list.
        /// </summary>
        private void radioButton_ETH_CheckedChanged(object sender, System.EventArgs e)
        {
            if (radioButton_ETH.Checked)
                comboBox1.Enabled = true;
            else
                comboBox1.Enabled = false;

            btn_FindDev.Enabled = false;
            listBox1.Items.Clear();
            enablePrint = true;
            if (enablePrint == true)
            {
                listBox1.Items.Add("Select Network Adapter");
                listBox1.SelectedIndex = listBox1.Items.Count - 1;
                enablePrint = false;
            }
        }

        private void btn_OpenHexFile_Click(object sender, System.EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();

            // Cancel changes nothing
            dialog.Filter = "Firmware File (*.bin)|*.bin";
            // A valid file puts its images in the regions and enables the interface choice; an
            // invalid one only shows a message.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                LoadFirmwareFile(dialog.FileName);
        }

        // LoadFirmwareFile
        // A. Check the file: a 9-byte header (HW and FW revisions, release date, image count 1-6),
        //    then each image as a 4-byte length (at least 1) and that many bytes, and nothing more
        // B. Put image i into region i, fill File Info and enable the interfaces
        unsafe void LoadFirmwareFile(string fileName)
        {
            // The whole file is read into memory; it is checked before any region is touched.
            byte[] file = System.IO.File.ReadAllBytes(fileName);
            // A file shorter than the 9-byte header gets count 0 and is rejected below.
            byte count = (file.Length >= 9) ? file[8] : (byte)0;
            byte region;
            int offset = 9;
            uint length;

            // offset is -1 once an image runs past the end of the file
            for (region = 0; (region < count) && (offset >= 0); region++)
            {
                // A length field that would run past the end reads as 0, which ends the walk with
                // offset -1.
                length = (offset + 4 <= file.Length) ? BitConverter.ToUInt32(file, offset) : 0;
                // With count 2 and lengths 100 and 50, offset goes 9 → 113 → 167, so the file must
                // be exactly 167 bytes long.
                offset = ((length >= 1) && (length <= file.Length - offset - 4)) ?
                    offset + 4 + (int)length : -1;
            }

            // Rejects 0 or more than 6 images, images that run past the end, and extra bytes after
            // the last image.
            if ((count < 1) || (count > 6) || (offset != file.Length))
            {
                ShowMessage("Invalid Firmware File");
                return;
            }

            // The regions of a file opened before are freed first
            for (region = 0; region < 6; region++)
            {
                // Buffers of an earlier file are freed and their pointers cleared before the new
                // images are copied.
                Module1.free(getMemoryRegion(region));
                setMemoryRegion(region, null);
            }
            // The six _MEMORY_REGION entries are allocated once and reused by later files; only
            // Size is written here.
            if (memoryRegions == null)
                memoryRegions = (_MEMORY_REGION*)Module1.malloc((UIntPtr)(6 * sizeof(_MEMORY_REGION)));

            // The offsets repeat the walk above, which has already proved that every length fits
            // in the file.
            for (region = 0, offset = 9; region < count; region++, offset = offset + 4 + (int)length)
            {
                length = BitConverter.ToUInt32(file, offset);
                pData = (byte*)Module1.malloc((UIntPtr)length);
                Marshal.Copy(file, offset + 4, (IntPtr)pData, (int)length);
                setMemoryRegion(region, pData);
                // ProgramThreadBody reads this size as the image length to program and check.
                memoryRegions[region].Size = length;
            }
            // MultiImageThreadBody programs this many regions, starting at 0.
            memoryRegionsDetected = count;
            // More than one image makes Find Device run MultiImageThreadStart instead of
            // ProgramThreadStart.
            Module1.multiImageMode = (count > 1);

            // File header layout: bytes 0-1 hardware revision, 2-3 firmware revision, 4-7 release
            // date, 8 image count.
            textBox_file_hw.Text = file[0] + "." + file[1];
            textBox_file_fw.Text = file[2] + "." + file[3];
            textBox_file_date.Text = ReleaseDate(file, 4);

            radioButton_COM.Enabled = true;
            radioButton_ETH.Enabled = true;
            radioButton_USB.Enabled = true;
            ShowMessage("Select Interface");
        }

        // A release date as day, month and a 2-byte year (little-endian), shown as dd.MM.yyyy
        static string ReleaseDate(byte[] data, int index)
        {
            // Day 5, month 3 and year bytes 0xE8 0x07 give "05.03.2024".
            return string.Format("{0:00}.{1:00}.{2:0000}", data[index], data[index + 1],
                BitConverter.ToUInt16(data, index + 2));
        }

        // Shows one message in the list box in place of the earlier ones
        void ShowMessage(string message)
        {
            // Clears the list box so the message stands alone and becomes the selected item.
            listBox1.Items.Clear();
            enablePrint = true;
            if (enablePrint == true)
            {
                listBox1.Items.Add(message);
                listBox1.SelectedIndex = listBox1.Items.Count - 1;
                enablePrint = false;
            }
        }

        // The COM ports follow item 0, the prompt
        private void comboBox_COM_DropDown(object sender, System.EventArgs e)
        {
            // Ports are only added, never removed, so a port that has gone away stays in the list.
            foreach (string port in System.IO.Ports.SerialPort.GetPortNames())
            {
                if (!comboBox_COM.Items.Contains(port))
                    comboBox_COM.Items.Add(port);
            }
        }

        // Each network adapter with an IPv4 address follows item 0, the prompt, by name
        private void comboBox1_DropDown(object sender, System.EventArgs e)
        {
            // Listed by adapter name, which OpenInterface later matches to pick the adapter.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if ((AdapterIPv4Address(adapter) != null) && !comboBox1.Items.Contains(adapter.Name))
                    comboBox1.Items.Add(adapter.Name);
            }
        }

        /// <summary>
        /// Returns the first IPv4 unicast address of the adapter, or null if it has only IPv6
        /// addresses or none.
        /// </summary>
        static UnicastIPAddressInformation AdapterIPv4Address(NetworkInterface adapter)
        {
            foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    return address;
            }
            return null;
        }

        private void comboBox_COM_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            InterfaceItemSelected(comboBox_COM);
        }

        private void comboBox1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            InterfaceItemSelected(comboBox1);
        }

        // A port or adapter past item 0 enables Find Device; item 0, the prompt, disables it
        void InterfaceItemSelected(System.Windows.Forms.ComboBox list)
        {
            // The prompt is item 0, so any index above 0 is a real port or adapter.
            btn_FindDev.Enabled = (list.SelectedIndex > 0);
            if (btn_FindDev.Enabled)
                ShowMessage("Press Button Find Device");
        }

        /// <summary>
        /// Locks the file and interface controls for the run; ProgramThreadBody unlocks them again
        /// if no device answers.
        /// </summary>
        private void btn_FindDev_Click(object sender, System.EventArgs e)
        {
            // The file cannot change while a thread reads the image buffers.
            btn_OpenHexFile.Enabled = false;

            radioButton_COM.Enabled = false;
            radioButton_ETH.Enabled = false;
            radioButton_USB.Enabled = false;

            comboBox_COM.Enabled = false;
            comboBox1.Enabled = false;

            progressStatus = 0;

            textBox_device_hw.Clear();
            textBox_device_fw.Clear();
            textBox_device_date.Clear();

            // After a successful run the bootloader revision box keeps its value until a device is
            // removed or a run fails.
            if (!Module1.bl_FirstRunAfterFWLoad)
            {
                 textBox_device_bl.Clear();

            }

            // Scanning USB connection Change like plugging a device with driver not loaded
            if (radioButton_USB.Checked == true)
            {
                // Lets Windows find a device that was plugged in but not yet enumerated, before
                // FindHidInterface searches.
                ScanForHardwareChanges();
            }

            // Multiple images
            if (Module1.multiImageMode)
            {
                // More than one image in the loaded file runs every region in turn; otherwise only
                // region 0 is programmed.
                MultiImageThreadStart();
            }
            else
            {
                ProgramThreadStart();
            }
        }

        private void label_FW_Click(object sender, System.EventArgs e)
        {

        }

        private void comboBox1_DropDownClosed(object sender, System.EventArgs e)
        {

        }

        private void label1_Click(object sender, System.EventArgs e)
        {

        }

        private void label_FW_Click_1(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// Counts ticks since ProgramThreadBody reset the counter; the search gives up at 50.
        /// </summary>
        private void tmr_RetryTimer_Tick(object sender, System.EventArgs e)
        {
            Module1.retry_timer_expired = Module1.retry_timer_expired + 1;

        }

        private void label_device_date_Click(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// Closing runs Form1_FormClosing, which stops the threads before the form goes away.
        /// </summary>
        private void btn_exit_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        // CRC
        void crc16_init(ushort initial_value)
        {
            Module1.rem = initial_value;
        }

        /// <summary>
        /// Computes the CRC one bit at a time, MSB first, over len bytes from p. It uses the
        /// Module1 parameters, so a setup_crc routine must run first. With len 0 it returns only
        /// the initial value after reflection, xorout and mask.
        /// </summary>
        unsafe uint crcbitbybitfast(byte *p, uint len)
        {
            // Starts from crcinit_direct, which generate_crc_table must have set for the current
            // width; with CCITT16 this is 0xFFFF.
            uint
                crc = Module1.crcinit_direct,
                i,
                j,
                c,
                bit;

            for (i = 0; i < len; i++)
            {
                c = *p;
                p++;

                // With refin set, each input byte is bit-reversed before use; CCITT16 leaves it
                // off.
                if (Module1.refin != 0)
                    c = reflect(c, 8);

                // Takes the input bits from most to least significant: 0x80, 0x40, …, 0x01.
                for (j = 0x80; j != 0; j = j >> 1)
                {
                    // The top bit is read before the shift; bits shifted above width do not affect
                    // it and are cleared by the mask at the end.
                    bit = crc & Module1.msb;
                    crc = crc << 1;

                    if ((c & j) != 0)
                        bit = bit ^ Module1.msb;

                    // The polynomial is applied when the top bit differs from the input bit.
                    if (bit != 0)
                        crc = crc ^ Module1.poly;
                }

            }

            // refout reverses the low width bits of the result, as in reflect.
            if (Module1.refout != 0)
                crc = reflect(crc, Module1.width);

            crc = crc ^ Module1.xorout;
            // Drops the bits shifted above width; with width 16 the mask is 0xFFFF.
            crc = crc & Module1.mask;

            return crc;
        }


        /// <summary>
        /// Only poly and width are set here. crcinit, xorout and the reflection flags keep whatever
        /// values were last set, for example by setup_crcCCITT16.
        /// </summary>
        void setup_crcCCITT32()
        {
            // Width 32 gives msb 0x80000000 and mask 0xFFFFFFFF in generate_crc_table.
            Module1.poly = 0x04c11db7;
            Module1.width = 32;
            generate_crc_table();
        }

        void setup_crc12()
        {

            // Polynomial and width only; the other parameters keep their last values.
            Module1.poly = 0x80f;
            Module1.width = 12;
            generate_crc_table();
        }

        void setup_crcCCITT16()
        {
            // With width 16 and init 1 this becomes a direct initial value of 0xFFFF after
            // masking.
            Module1.crcinit = 0xffffffff;
            Module1.xorout = 0;
            // init 1 means crcinit is used directly, without the backward run in
            // generate_crc_table.
            Module1.init = 1;
            Module1.refin = 0;
            Module1.refout = 0;
            Module1.poly = 0x1021;
            Module1.width = 16;
            generate_crc_table();
        }

        /// <summary>
        /// Sets msb, mask and crcinit_direct, which crcbitbybitfast reads, from width, crcinit and
        /// init. With init 1 crcinit is the direct initial value; with init 0 it is the nondirect
        /// one, which is turned into the direct one by running the register back width times.
        /// </summary>
        void generate_crc_table()
        {
            uint
                crc = Module1.crcinit,
                bit;

            int
                i;

            // For width 16, msb is 0x8000.
            Module1.msb = 1u << (Module1.width - 1);
            // Built as ((msb − 1) << 1) | 1 so that width 32 gives 0xFFFFFFFF; with width 16 it
            // gives 0xFFFF.
            Module1.mask = ((Module1.msb - 1) << 1) | 1;

            // Only with init 0 is the register run backward width times to get the direct value.
            if (Module1.init == 0)
            {
                for (i = 0; i < Module1.width; i++)
                {
                    bit = crc & 1;
                    if (bit != 0)
                        crc = crc ^ Module1.poly;
                    crc = crc >> 1;
                    if (bit != 0)
                        crc = crc | Module1.msb;
                }
            }

            // Masked so that a crcinit wider than width, such as 0xFFFFFFFF with width 16, becomes
            // 0xFFFF.
            Module1.crcinit_direct = crc & Module1.mask;
        }

        /// <summary>
        /// Reverses the low bitnum bits of crc and drops any higher bits; reflect(0x0B, 4) turns
        /// 1011 into 1101, which is 0x0D.
        /// </summary>
        static uint reflect(uint crc, int bitnum)
        {
            uint
                result,
                i,
                j;

            j = 1;
            result = 0;

            // i walks from the top bit of the field down to bit 0 while j walks up from bit 0.
            for (i = 1u << (bitnum - 1); i != 0; i = i >> 1)
            {
                if ((crc & i) != 0)
                    result = result | j;

                j = j << 1;
            }

            return result;
        }


        // Dispose to deallocate the memory associated to the different regions
        protected override void Dispose(bool disposing)
        {
            // Frees the region buffers only on an explicit Dispose, then always lets the base
            // class dispose.
            if (disposing)
            {
                try
                {
                    // In try, so base.Dispose still runs if freeing throws.
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }



    }

}
