/*
 * Drives the main window end to end on a live message loop. Each test builds a Form1, shows it,
 * and reaches its private handlers and fields through reflection, so renaming those members breaks
 * the tests. Firmware is written to temp files as a small header followed by length-prefixed
 * images. A test loads the file, picks an interface, presses Find Device and Program, and polls
 * the list box while worker threads run. Module1 fields are static, so their values carry over
 * from one test's window to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HIDBootLoader;
using Xunit;

namespace HIDBootLoader.Tests
{
    /// <summary>
    /// What the main window does, through its own handlers and, for the device, the stand-in
    /// of stubs/.
    /// </summary>
    public unsafe class Form1Tests
    {
        /// <summary>
        /// Private instance members only; PointerField adds Static so it can also reach static
        /// fields.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        const string Complete = "Programming Complete";
        const string Error = "Error during the Program/Verify process";

        /// <summary>
        /// This signature has to match crcbitbybitfast exactly, or CreateDelegate throws.
        /// </summary>
        delegate uint Crc(byte* p, uint len);

        // Build, start and CRC

        [Fact]
        public void WindowOpensWithTitleIconAndFirstStep()
        {
            WithForm(form =>
            {
                Assert.Equal("VELBETOR Bootloader 1.0.0.2103", form.Text);
                Assert.Equal(16, form.Icon.Width);
                Assert.Equal(new object[] { "Open Firmware *.bin File." }, Messages(form));
            });
        }

        [Fact]
        public void CrcCcitt16OfCheckString()
        {
            WithForm(form =>
            {
                byte[] data = Encoding.ASCII.GetBytes("123456789");
                // Must run first: it fills the shared Module1 CRC parameters that crcbitbybitfast
                // reads.
                Call(form, "setup_crcCCITT16");
                Crc crc = (Crc)Delegate.CreateDelegate(typeof(Crc), form,
                    typeof(Form1).GetMethod("crcbitbybitfast", Private));
                fixed (byte* p = data)
                {
                    // 0x29B1 is the standard CRC-16/CCITT-FALSE check value for these nine ASCII
                    // digits (polynomial 0x1021, initial value 0xFFFF).
                    Assert.Equal(0x29B1u, crc(p, (uint)data.Length));
                }
            });
        }

        // Open Firmware and the interface lists

        [Fact]
        public void ValidFileFillsFileInfoAndRegions()
        {
            WithForm(form =>
            {
                // A 100-byte and a 3-byte image, so two regions are counted and multiImageMode
                // must turn on.
                byte[] first = Image(100), second = Image(3);
                Call(form, "LoadFirmwareFile", Firmware(first, second));

                // Header bytes 1, 2 and 3, 4 from Firmware are shown as major.minor.
                Assert.Equal("1.2", Get<TextBox>(form, "textBox_file_hw").Text);
                Assert.Equal("3.4", Get<TextBox>(form, "textBox_file_fw").Text);
                Assert.Equal("05.06.2026", Get<TextBox>(form, "textBox_file_date").Text);
                Assert.Equal((byte)2, Get<byte>(form, "memoryRegionsDetected"));
                // The check is byte for byte, and Image's pattern means a shifted copy would not
                // match.
                Assert.Equal(first, Region(form, "pData0", 0));
                Assert.Equal(second, Region(form, "pData1", 1));
                Assert.True(Module1.multiImageMode);
                Assert.True(Get<RadioButton>(form, "radioButton_USB").Enabled);
                Assert.True(Get<RadioButton>(form, "radioButton_COM").Enabled);
                Assert.True(Get<RadioButton>(form, "radioButton_ETH").Enabled);
                Assert.Equal(new object[] { "Select Interface" }, Messages(form));
            });
        }

        [Fact]
        public void EmptyOrCutShortFileIsInvalid()
        {
            // Firmware(Image(10)) is 9 header bytes, 4 length bytes and 10 image bytes, 23 in all;
            // dropping one leaves 22, one byte short of the declared length.
            byte[] cutShort = File.ReadAllBytes(Firmware(Image(10)));
            Array.Resize(ref cutShort, cutShort.Length - 1);
            string cutShortPath = Path.GetTempFileName();
            File.WriteAllBytes(cutShortPath, cutShort);

            // GetTempFileName creates a zero-byte file, so the first pass tests the empty case.
            foreach (string path in new[] { Path.GetTempFileName(), cutShortPath })
            {
                WithForm(form =>
                {
                    Call(form, "LoadFirmwareFile", path);

                    Assert.Equal(new object[] { "Invalid Firmware File" }, Messages(form));
                    Assert.False(Get<RadioButton>(form, "radioButton_USB").Enabled);
                    Assert.False(Get<RadioButton>(form, "radioButton_ETH").Enabled);
                    Assert.Equal("", Get<TextBox>(form, "textBox_file_hw").Text);
                });
            }
        }

        [Fact]
        public void AdapterListHoldsLoopbackAndPickingItEnablesFindDevice()
        {
            WithForm(form =>
            {
                ComboBox adapters = Get<ComboBox>(form, "comboBox1");
                Button findDevice = Get<Button>(form, "btn_FindDev");
                // Calling the handler directly fills the list, as opening the dropdown would.
                Call(form, "comboBox1_DropDown", adapters, EventArgs.Empty);

                Assert.Equal("Select Network Adapter", adapters.Items[0]);
                adapters.SelectedItem = Loopback();
                Assert.True(findDevice.Enabled);
                Assert.Equal(new object[] { "Press Button Find Device" }, Messages(form));
                // Index 0 is the prompt entry, and choosing it again must disable Find Device.
                adapters.SelectedIndex = 0;
                Assert.False(findDevice.Enabled);
            });
        }

        // Find Device and Program over USB, COM and the LAN

        [Fact]
        public void UsbFindDeviceShowsDeviceAndProgramCompletes()
        {
            WithForm(form =>
            {
                Open(form, Firmware(Image(1000)), "radioButton_USB");
                FindDevice(form);

                // These values come from the device's answer, not from the file's header.
                Assert.Equal("1.4", Get<TextBox>(form, "textBox_device_bl").Text);
                Assert.Equal("2.1", Get<TextBox>(form, "textBox_device_hw").Text);
                Assert.Equal("3.0", Get<TextBox>(form, "textBox_device_fw").Text);
                Assert.Equal("24.11.2026", Get<TextBox>(form, "textBox_device_date").Text);
                Assert.True(Get<Button>(form, "btn_ProgramVerify").Enabled);

                Assert.Equal(Complete, Program(form));
                Assert.Equal(100, Get<ProgressBar>(form, "progressBar_Status").Value);
            });
        }

        [Fact]
        public void UsbImageLongerThanRegionEndsInError()
        {
            WithForm(form =>
            {
                // 0x10001 is 65537 bytes, one byte past 0x10000.
                Open(form, Firmware(Image(0x10001)), "radioButton_USB");
                FindDevice(form);

                Assert.Equal(Error, Program(form));
            });
        }

        [Fact]
        public void DeviceArrivalAfterUsbFindReopensDevice()
        {
            WithForm(form =>
            {
                Open(form, Firmware(Image(10)), "radioButton_USB");
                FindDevice(form);
                // Cleared so that the assertion below proves WndProc set it again.
                Module1.deviceAttached = 0;

                // 0x0219 with wParam 0x8000 is the Windows WM_DEVICECHANGE message with
                // DBT_DEVICEARRIVAL.
                Message arrival = Message.Create(form.Handle, 0x0219, (IntPtr)0x8000, IntPtr.Zero);
                typeof(Form1).GetMethod("WndProc", Private).Invoke(form, new object[] { arrival });

                Assert.Equal(1, Module1.deviceAttached);
                Assert.Equal(new object[] { "Device attached." }, Messages(form));
            });
        }

        [Fact]
        public void ComFindDeviceAndProgramComplete()
        {
            WithForm(form =>
            {
                ComboBox ports = Get<ComboBox>(form, "comboBox_COM");
                Open(form, Firmware(Image(500)), "radioButton_COM");
                Call(form, "comboBox_COM_DropDown", ports, EventArgs.Empty);
                // Picks the second entry of the list that the dropdown handler just filled.
                ports.SelectedIndex = 1;
                FindDevice(form);

                Assert.Equal(Complete, Program(form));
            });
        }

        [Fact]
        public void LanFindDeviceProgramAndExitSendsFinish()
        {
            // The bootdevice program beside the test binaries is started before the window, so it
            // is already listening when Find Device broadcasts.
            Process device = Process.Start(new ProcessStartInfo(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bootdevice")) { UseShellExecute = false });
            try
            {
                WithForm(form =>
                {
                    OpenLan(form, Firmware(Image(300)));
                    FindDevice(form);
                    Assert.Equal(Complete, Program(form));

                    Call(form, "btn_exit_Click", null, EventArgs.Empty);
                    // The device process has 5 s to exit after the exit handler runs.
                    Assert.True(device.WaitForExit(5000));
                });
            }
            finally
            {
                // Kills the process if it is still running, so a failed assertion does not leave
                // it behind.
                if (!device.HasExited)
                    device.Kill();
            }
        }

        [Fact]
        public void LanWithNoDeviceEndsInDeviceNotFound()
        {
            WithForm(form =>
            {
                OpenLan(form, Firmware(Image(10)));
                // No device process runs here, so the search has to fail and give back the
                // controls.
                Call(form, "btn_FindDev_Click", null, EventArgs.Empty);

                WaitFor(() => Messages(form).Contains("Device Not Found"));
                Assert.True(Get<Button>(form, "btn_FindDev").Enabled);
                Assert.True(Get<Button>(form, "btn_OpenHexFile").Enabled);
                Assert.True(Get<ComboBox>(form, "comboBox1").Enabled);
            });
        }

        // Several images

        [Fact]
        public void UsbTwoImagesProgramComplete()
        {
            WithForm(form =>
            {
                Open(form, Firmware(Image(200), Image(700)), "radioButton_USB");
                FindDevice(form);

                Assert.Equal(Complete, Program(form));
            });
        }

        [Fact]
        public void UsbSecondImageLongerThanRegionEndsInError()
        {
            WithForm(form =>
            {
                // The first image fits, so the error can only come from the second.
                Open(form, Firmware(Image(200), Image(0x10001)), "radioButton_USB");
                FindDevice(form);

                Assert.Equal(Error, Program(form));
            });
        }

        // Helpers

        static void WithForm(Action<Form1> test)
        {
            Form1 form = new Form1();
            try
            {
                // Show creates the window handle, and DoEvents runs the messages queued while it
                // opens.
                form.Show();
                Application.DoEvents();
                test(form);
            }
            finally
            {
                // Runs even when an assertion throws, so no window outlives its test.
                form.Close();
                form.Dispose();
            }
        }

        static void Open(Form1 form, string firmware, string interfaceButton)
        {
            Call(form, "LoadFirmwareFile", firmware);
            Get<RadioButton>(form, interfaceButton).Checked = true;
        }

        static void OpenLan(Form1 form, string firmware)
        {
            ComboBox adapters = Get<ComboBox>(form, "comboBox1");
            // Loading the file and choosing ETH comes before the adapter list is filled and an
            // adapter is picked.
            Open(form, firmware, "radioButton_ETH");
            Call(form, "comboBox1_DropDown", adapters, EventArgs.Empty);
            // Only the loopback adapter: a broadcast on any other leaves the machine
            adapters.SelectedItem = Loopback();
        }

        // Presses Find Device and waits for the thread to wait for the Program button
        static void FindDevice(Form1 form)
        {
            Call(form, "btn_FindDev_Click", null, EventArgs.Empty);
            // ThreadState is a flags enum, so a Background thread reports Background|Suspended and
            // needs a mask test, not an equality test.
            WaitFor(() => Get<Button>(form, "btn_ProgramVerify").Enabled && (Get<Thread>(form, "ProgramThread") != null) &&
                (Get<Thread>(form, "ProgramThread").ThreadState & System.Threading.ThreadState.Suspended) != 0);
        }

        // Presses Program and returns the last message once every program thread has ended
        static string Program(Form1 form)
        {
            Call(form, "btn_ProgramVerify_Click", null, EventArgs.Empty);
            // MultiImageThread is null for one image; ?. with ?? false treats it as ended.
            WaitFor(() => !Get<Thread>(form, "ProgramThread").IsAlive &&
                !(Get<Thread>(form, "MultiImageThread")?.IsAlive ?? false) &&
                (Messages(form).Contains(Complete) || Messages(form).Contains(Error)));
            return (string)Messages(form).Last();
        }

        static void WaitFor(Func<bool> condition)
        {
            // 30-second deadline; the failing Assert throws and ends the test.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                // Pumps window messages so that controls updated from worker threads change while
                // the test waits.
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // One more pump shows updates queued just as the condition became true.
            Application.DoEvents();
        }

        static object[] Messages(Form1 form)
        {
            return Get<ListBox>(form, "listBox1").Items.Cast<object>().ToArray();
        }

        static string Loopback()
        {
            // First throws if the machine has no loopback adapter.
            return NetworkInterface.GetAllNetworkInterfaces()
                .First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Name;
        }

        static T Get<T>(Form1 form, string field)
        {
            // GetField returns null for an unknown name, so a misspelt field fails here with
            // NullReferenceException.
            return (T)typeof(Form1).GetField(field, Private).GetValue(form);
        }

        static object Call(Form1 form, string method, params object[] args)
        {
            // Exceptions thrown inside the handler arrive wrapped in TargetInvocationException.
            return typeof(Form1).GetMethod(method, Private).Invoke(form, args);
        }

        static byte[] Region(Form1 form, string pointer, int region)
        {
            // memoryRegions points to an array of _MEMORY_REGION; region indexes into it.
            _MEMORY_REGION* regions = (_MEMORY_REGION*)PointerField(form, "memoryRegions");
            byte[] bytes = new byte[regions[region].Size];
            System.Runtime.InteropServices.Marshal.Copy(PointerField(form, pointer), bytes, 0, bytes.Length);
            return bytes;
        }

        // Reads a pointer field with IL, as Mono's FieldInfo.GetValue boxes pointer fields wrongly
        static IntPtr PointerField(Form1 form, string name)
        {
            FieldInfo field = typeof(Form1).GetField(name, Private | BindingFlags.Static);
            // skipVisibility true and Form1 as owner let the IL read private fields.
            DynamicMethod read = new DynamicMethod(name, typeof(IntPtr), new[] { typeof(Form1) }, typeof(Form1), true);
            ILGenerator il = read.GetILGenerator();
            // Only an instance field needs the form on the stack; for a static field the argument
            // is ignored.
            if (!field.IsStatic)
                il.Emit(OpCodes.Ldarg_0);
            il.Emit(field.IsStatic ? OpCodes.Ldsfld : OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return (IntPtr)read.Invoke(null, new object[] { form });
        }

        static byte[] Image(int length)
        {
            // Each byte is i*7+1 truncated to a byte: 0→1, 1→8, 36→253, 37→260 wraps to 4.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 1)).ToArray();
        }

        // A firmware file: HW 1.2, FW 3.4, released 05.06.2026, then the images
        static string Firmware(params byte[][] images)
        {
            // Header: HW major and minor, FW major and minor, day, month, year low byte then high
            // byte, then a one-byte image count, so at most 255 images.
            List<byte> file = new List<byte> { 1, 2, 3, 4, 5, 6, 2026 & 0xFF, 2026 >> 8, (byte)images.Length };
            foreach (byte[] image in images)
            {
                // BitConverter follows host byte order, little-endian on usual hosts: 1000 becomes
                // E8 03 00 00.
                file.AddRange(BitConverter.GetBytes(image.Length));
                file.AddRange(image);
            }
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }
    }
}
