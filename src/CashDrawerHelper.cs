/*
 * Opens a cash drawer wired to the receipt printer. The ESC/POS drawer pulse (ESC p m t1 t2) goes
 * to the named Windows print queue as raw bytes through the spooler, so the printer driver passes
 * it on untouched. Any failure throws, for the caller to report.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RenteRo.External
{
    internal static class CashDrawerHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            public string Name;
            public string OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo info);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] data, int count, out int written);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        /// <summary>
        /// Pulses drawer connector pin 2 (pin 0) or pin 5 (pin 1) through printerName's queue.
        /// </summary>
        public static void OpenTest(string printerName, int pin)
        {
            if (string.IsNullOrWhiteSpace(printerName)) throw new ArgumentException("printer", nameof(printerName));
            // ESC p m t1 t2: m picks the connector pin; the pulse is on for 25 × 2 ms and off for
            // 250 × 2 ms.
            byte[] pulse = { 0x1B, 0x70, (byte)(pin == 1 ? 1 : 0), 25, 250 };
            if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (StartDocPrinter(printer, 1, new DocInfo { Name = "RenteRo cash drawer", DataType = "RAW" }) == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    if (!StartPagePrinter(printer)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    try
                    {
                        if (!WritePrinter(printer, pulse, pulse.Length, out int written)) throw new Win32Exception(Marshal.GetLastWin32Error());
                        if (written != pulse.Length) throw new Win32Exception("drawer pulse incomplete");
                    }
                    finally { EndPagePrinter(printer); }
                }
                finally { EndDocPrinter(printer); }
            }
            finally { ClosePrinter(printer); }
        }
    }
}
