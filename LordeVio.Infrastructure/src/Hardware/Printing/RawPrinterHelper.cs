/*
 * Sends a byte array unchanged to a named Windows printer as a raw spool job, skipping the
 * driver's rendering. SendBytesToPrinter opens the printer, starts a one-page document with the
 * RAW data type, copies the bytes into unmanaged memory and writes them. Nested finally blocks
 * then close each step in reverse order. Each End or Close call runs only if its matching Start or
 * Open succeeded. A failing step makes the method return false.
 */
using System.Runtime.InteropServices;

namespace LordeVio.Infrastructure.Hardware.Printing
{
    internal static class RawPrinterHelper
    {
        /// <summary>
        /// Sequential ANSI layout makes the struct match the level-1 document info that the
        /// A-suffixed spooler functions read, so the field order must stay as it is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            /// <summary>
            /// A null output file sends the job to the printer's port rather than to a file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)] public string? pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// The ANSI entry point matches the ANSI marshalling of the printer name; SetLastError
        /// keeps the Win32 error code available after a false return.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] ref DOCINFOA pDocInfo);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// The result is WritePrinter's own return value; the count of bytes written is discarded.
        /// </summary>
        public static bool SendBytesToPrinter(string printerName, byte[] bytes)
        {
            if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
                return false;

            try
            {
                // The "RAW" data type tells the spooler to pass the bytes to the device unchanged,
                // so any printer control codes in the array reach the printer as they are.
                var docInfo = new DOCINFOA
                {
                    pDocName = "LordeVio Çekmece",
                    pOutputFile = null,
                    pDataType = "RAW"
                };

                // Level 1 tells the spooler that docInfo has the DOCINFOA layout declared above.
                if (!StartDocPrinter(hPrinter, 1, ref docInfo))
                    return false;

                try
                {
                    if (!StartPagePrinter(hPrinter))
                        return false;

                    try
                    {
                        var ptr = Marshal.AllocCoTaskMem(bytes.Length);
                        try
                        {
                            Marshal.Copy(bytes, 0, ptr, bytes.Length);
                            return WritePrinter(hPrinter, ptr, bytes.Length, out _);
                        }
                        finally
                        {
                            // The unmanaged copy is freed before EndPagePrinter runs, because this
                            // finally sits innermost.
                            Marshal.FreeCoTaskMem(ptr);
                        }
                    }
                    finally
                    {
                        EndPagePrinter(hPrinter);
                    }
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
