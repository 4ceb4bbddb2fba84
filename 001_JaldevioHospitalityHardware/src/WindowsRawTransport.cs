/*
 * Sends a receipt's ESC/POS bytes to an installed Windows printer as a RAW spooler job through
 * winspool, on a thread-pool task. Send opens the printer by name, starts a document and a page,
 * copies the bytes to unmanaged memory and writes them. Nested finally blocks end the document and
 * close the printer handle even when a later step throws. Each failed call's last Win32 error
 * becomes a PrintException carrying the system's text for that code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.Hardware;

/// <summary>
/// Thermal printers installed as a Windows printer (their own driver) — USB most often. The OS will
/// write the bytes to the printer port for you, provided they are spooled as RAW: any GDI/PCL framing
/// would make the printer treat the ESC/POS as an image, and you get a page of unreadable noise.
/// </summary>
public sealed class WindowsRawTransport(string printerName) : IPrintTransport
{
    /// <summary>
    /// The token only stops the work if it is cancelled before the task starts; once Send is
    /// running it goes to the end.
    /// </summary>
    public Task SendAsync(PrintPayload payload, CancellationToken ct)
        => Task.Run(() => Send(payload.EscPos), ct);

    private void Send(byte[] bytes)
    {
        // "RAW" makes the spooler pass the bytes through untouched; pOutputFile stays null so the
        // job goes to the printer, not a file.
        var info = new DOCINFOA { pDocName = "Jaldevio Hospitality receipt", pDataType = "RAW" };

        // SetLastError on the import lets the error code be read right after the failed call,
        // before anything else can overwrite it.
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
            throw Win32(Marshal.GetLastWin32Error(), $"Windows could not find a printer called \"{printerName}\". Check its name in Settings.");

        try
        {
            // Level 1 tells the spooler the structure is DOC_INFO_1, which DOCINFOA mirrors.
            if (!StartDocPrinter(handle, 1, info))
                throw Win32(Marshal.GetLastWin32Error(), "Windows refused the receipt.");

            try
            {
                if (!StartPagePrinter(handle))
                    throw Win32(Marshal.GetLastWin32Error(), "The printer would not start a page.");

                // WritePrinter takes a raw pointer, so the managed array is copied into memory
                // that the finally block always frees.
                var ptr = Marshal.AllocCoTaskMem(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, ptr, bytes.Length);
                    if (!WritePrinter(handle, ptr, bytes.Length, out _))
                        throw Win32(Marshal.GetLastWin32Error(), "The printer went away while printing.");
                }
                finally
                {
                    Marshal.FreeCoTaskMem(ptr);
                }

                // Reached only after a successful write; if any earlier step throws, the document
                // is still ended below.
                EndPagePrinter(handle);
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// The message gets the numeric code plus the system description, e.g. error 5 yields "(Windows
    /// error 5: Access is denied.)".
    /// </summary>
    private static PrintException Win32(int error, string message) =>
        new($"{message} (Windows error {error}: {new Win32Exception(error).Message})", null);

    #region winspool P/Invoke

    /// <summary>
    /// The ANSI entry points are used, so the printer name is marshalled as an ANSI string.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

    /// <summary>
    /// Sequential layout keeps the field order of DOC_INFO_1: document name, output file, then data
    /// type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private sealed class DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pDocName = "";
        [MarshalAs(UnmanagedType.LPStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPStr)] public string pDataType = "";
    }

    #endregion
}
