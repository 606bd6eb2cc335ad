using System.Runtime.InteropServices;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Envoi <b>octets bruts</b> vers une imprimante WINDOWS par le spouleur (type RAW) — indispensable pour les
/// imprimantes <b>thermiques ESC/POS</b> (pilote Posiflex, Star, générique « Generic / Text Only »…), qu'un
/// moteur PDF (PdfPig) ne sait pas piloter.
/// <para>
/// Technique Win32 : <c>OpenPrinter</c> → <c>StartDocPrinter</c> (RAW)
/// → <c>StartPagePrinter</c> → <c>WritePrinter</c> → puis la fin symétrique. Windows seulement
/// (<c>winspool.drv</c>) — l'agent officine est un service Windows.
/// </para>
/// </summary>
public static class RawPrinterHelper
{
    /// <summary>Transmet les octets au spouleur comme un travail RAW ; <c>true</c> si le spouleur les a acceptés.</summary>
    public static bool Envoyer(string imprimante, byte[] octets, string nomDocument)
    {
        // The W entry point with CharSet.Unicode keeps printer names with non-ASCII characters
        // intact. On failure there is no handle, so nothing needs closing.
        if (!OpenPrinter(imprimante, out var hPrinter, IntPtr.Zero))
            return false; // imprimante inconnue ou inaccessible

        // Declared outside the try so the outer finally can free it whichever step returns early.
        var bufferUnmanaged = IntPtr.Zero;
        try
        {
            // The RAW data type tells the spooler to pass the bytes to the printer untouched, with
            // no driver rendering. ESC/POS command sequences depend on that.
            var di = new DOCINFOW { pDocName = nomDocument, pDataType = "RAW" };
            // Level 1 means the spooler reads di as a DOC_INFO_1 structure, which is what DOCINFOW
            // mirrors.
            if (!StartDocPrinter(hPrinter, 1, ref di))
                return false;
            try
            {
                if (!StartPagePrinter(hPrinter))
                    return false;
                try
                {
                    // WritePrinter takes an unmanaged pointer, so the bytes are copied into
                    // CoTaskMem first. An empty array still goes through here with a length of 0.
                    bufferUnmanaged = Marshal.AllocCoTaskMem(octets.Length);
                    Marshal.Copy(octets, 0, bufferUnmanaged, octets.Length);
                    // A partial write counts as failure: success needs every byte to have been
                    // accepted, not just a true result from the call.
                    return WritePrinter(hPrinter, bufferUnmanaged, octets.Length, out var ecrits) && ecrits == octets.Length;
                }
                finally { EndPagePrinter(hPrinter); }
            }
            finally { EndDocPrinter(hPrinter); }
        }
        finally
        {
            // Freed only if the allocation happened. Early returns before it leave the pointer at
            // zero.
            if (bufferUnmanaged != IntPtr.Zero)
                Marshal.FreeCoTaskMem(bufferUnmanaged);
            // Runs last, after the page and document have been closed by the inner finally blocks,
            // so the order is EndPage, EndDoc, Close.
            ClosePrinter(hPrinter);
        }
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool OpenPrinter(string src, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, int level, ref DOCINFOW di);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// The field order must match DOC_INFO_1 (document name, output file, data type), because the
    /// layout is sequential.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFOW
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        /// <summary>
        /// Left null so the job goes to the printer port, not to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
    }
}
