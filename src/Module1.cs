/*
 * Keeps the process-wide state that the window and its worker threads read and write, and declares
 * the native calls they make. Every field is static, so device flags, open handles and CRC
 * parameters set by one caller are seen by all the others and by every later window in the same
 * process. The declarations cover Win32 file I/O, SetupAPI and HID interface enumeration,
 * Configuration Manager re-enumeration, and the C runtime heap. All of them pass raw pointers,
 * which is why the class is unsafe.
 */
using System;
using System.Runtime.InteropServices;
namespace HIDBootLoader
{
    /// <summary>
    /// One memory region of the firmware file: the length of the image that it holds.
    /// </summary>
    public struct _MEMORY_REGION
    {
        /// <summary>
        /// Byte count of the image held in the region; tests copy exactly this many bytes from the
        /// region's data pointer.
        /// </summary>
        public uint Size;
    }

    /// <summary>
    /// SP_DEVICE_INTERFACE_DATA of setupapi.dll.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVICE_INTERFACE_DATA
    {
        /// <summary>
        /// Windows requires this to hold the structure's own size before
        /// SetupDiEnumDeviceInterfaces is called, or the call fails.
        /// </summary>
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        /// <summary>
        /// UIntPtr lets the structure's size follow the process bitness: 28 bytes in 32-bit and 32
        /// in 64-bit, with sequential layout keeping the native field order.
        /// </summary>
        public UIntPtr Reserved;
    }

    /// <summary>
    /// The globals that Form1 and its threads share, and the Windows and C runtime calls.
    /// </summary>
    public static unsafe class Module1
    {
        // Device state
        public static bool bl_FirstRunAfterFWLoad = false;
        /// <summary>
        /// Set when a loaded firmware file holds more than one image; a two-image file turns it on.
        /// </summary>
        public static bool multiImageMode = false;
        public static int bl_USB_detected = 0;
        public static int bl_no_resp = 0;
        public static int deviceAttached = 0;
        public static int udeventresult = 1;
        public static int retry_timer_expired = 0;

        // USB: the SP_DEVICE_INTERFACE_DETAIL_DATA of the device (DevicePath at +4) and its handles
        public static void* gp_dev_path = null;
        /// <summary>
        /// (void*)(-1) is INVALID_HANDLE_VALUE, so both handles start out as not open.
        /// </summary>
        public static void* hInterruptEvent = (void*)(-1);
        public static void* hInterruptEventRead = (void*)(-1);
        public static uint lErrorCreate;
        public static uint lErrorRW;

        // CRC parameters
        public static int width;
        public static uint poly;
        public static uint crcinit;
        public static uint crcinit_direct;
        public static uint xorout;
        public static int init;
        public static int refin;
        public static int refout;
        public static uint msb;
        public static uint mask;
        public static ushort rem;

        // kernel32.dll
        [DllImport("kernel32.dll")]
        public static extern void* CreateFileA(sbyte* lpFileName, uint dwDesiredAccess,
            uint dwShareMode, void* lpSecurityAttributes, uint dwCreationDisposition,
            uint dwFlagsAndAttributes, void* hTemplateFile);

        /// <summary>
        /// Returns nonzero on success; each handle from CreateFileA needs exactly one close.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int CloseHandle(void* hObject);

        [DllImport("kernel32.dll")]
        public static extern int PurgeComm(void* hFile, uint dwFlags);

        [DllImport("kernel32.dll")]
        public static extern int CancelIo(void* hFile);

        /// <summary>
        /// Reads the calling thread's last Win32 error code, so it must be called right after the
        /// failing call on the same thread.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        /// <summary>
        /// Returns nonzero on success; with a null lpOverlapped the call blocks until it completes.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int ReadFile(void* hFile, byte* lpBuffer, uint nNumberOfBytesToRead,
            uint* lpNumberOfBytesRead, void* lpOverlapped);

        [DllImport("kernel32.dll")]
        public static extern int WriteFile(void* hFile, byte* lpBuffer, uint nNumberOfBytesToWrite,
            uint* lpNumberOfBytesWritten, void* lpOverlapped);

        // msvcrt.dll
        [DllImport("msvcrt.dll")]
        public static extern void* malloc(UIntPtr size);

        /// <summary>
        /// Memory from malloc here has to be released with this free from the same runtime, not
        /// with Marshal helpers.
        /// </summary>
        [DllImport("msvcrt.dll")]
        public static extern void free(void* memblock);

        // setupapi.dll
        [DllImport("setupapi.dll")]
        public static extern void* SetupDiGetClassDevsA(Guid* ClassGuid, sbyte* Enumerator,
            void* hwndParent, uint Flags);

        /// <summary>
        /// Returns zero once MemberIndex passes the last interface, which ends an enumeration loop.
        /// </summary>
        [DllImport("setupapi.dll")]
        public static extern int SetupDiEnumDeviceInterfaces(void* DeviceInfoSet,
            void* DeviceInfoData, Guid* InterfaceClassGuid, uint MemberIndex,
            SP_DEVICE_INTERFACE_DATA* DeviceInterfaceData);

        /// <summary>
        /// Usually called twice: first with a null buffer to learn RequiredSize, then with a buffer
        /// of that size.
        /// </summary>
        [DllImport("setupapi.dll")]
        public static extern int SetupDiGetDeviceInterfaceDetailA(void* DeviceInfoSet,
            SP_DEVICE_INTERFACE_DATA* DeviceInterfaceData, void* DeviceInterfaceDetailData,
            uint DeviceInterfaceDetailDataSize, uint* RequiredSize, void* DeviceInfoData);

        /// <summary>
        /// Releases the set returned by SetupDiGetClassDevsA.
        /// </summary>
        [DllImport("setupapi.dll")]
        public static extern int SetupDiDestroyDeviceInfoList(void* DeviceInfoSet);

        // hid.dll
        [DllImport("hid.dll")]
        public static extern void HidD_GetHidGuid(Guid* HidGuid);

        // cfgmgr32.dll
        [DllImport("cfgmgr32.dll")]
        public static extern uint CM_Locate_DevNodeA(uint* pdnDevInst, sbyte* pDeviceID,
            uint ulFlags);

        /// <summary>
        /// Returns a CONFIGRET code, where zero means success.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        public static extern uint CM_Reenumerate_DevNode(uint dnDevInst, uint ulFlags);
    }
}
