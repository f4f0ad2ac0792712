/*
 * Writes raw byte arrays to a device path through the Win32 CreateFile API. The path is either a
 * fixed USB device path held by a lazily created singleton, or one the caller supplies on each
 * call. Each write opens a new handle, wraps it in a FileStream, writes the whole array and
 * disposes the stream. The class is marked obsolete.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Liberty
{
    [Obsolete]
    public class PrinterWriter
    {
        private String path;
        [DllImport("OmniPEC.dll")] public static extern IntPtr GetUSBString();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr SecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile
        );
        private PrinterWriter(string path)
        {
            this.path = path;
        }

        private static PrinterWriter instance;

        /// <summary>
        /// Built on first access from targetPath; static field initializers have already run by
        /// then, so the path is set.
        /// </summary>
        public static PrinterWriter Instance
        {
            get
            {
                if (instance == null) {
                    instance = new PrinterWriter(targetPath);
                }
                return instance;
            }
        }



        public void writeBytes(Byte[] bytes)
        {
            // 0x40000000 is GENERIC_WRITE, share mode 0 requests exclusive access, 4 is
            // OPEN_ALWAYS and 128 is FILE_ATTRIBUTE_NORMAL.
            SafeFileHandle handle = CreateFile(path, 0x40000000, 0, IntPtr.Zero, 4, 128, IntPtr.Zero);


            // On failure the last Win32 error is turned into an HRESULT and thrown as the matching
            // .NET exception, so nothing is written.
            if (handle.IsInvalid)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            // The FileStream takes the handle, so disposing it also closes the device handle and
            // frees it for the next write.
            FileStream writer = new FileStream(handle, FileAccess.Write);
            writer.Write(bytes, 0, bytes.Length);
            writer.Dispose();
        }


        /// <summary>
        /// Same steps as the overload above, but it opens the device path given by the caller
        /// instead of the singleton's stored path.
        /// </summary>
        public void writeBytes(byte[] bytes, string USBString)
        {
            SafeFileHandle handle = CreateFile(USBString, 0x40000000, 0, IntPtr.Zero, 4, 128, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
            FileStream writer = new FileStream(handle, FileAccess.Write);
            writer.Write(bytes, 0, bytes.Length);
            writer.Dispose();
        }

        private static string targetPath = "\\\\.\\usb#vid_1286&pid_0000&MI_00#7&14ebe434&0&0000#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";
    }


}
