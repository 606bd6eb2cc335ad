/*
 * Watches PC/SC smart-card readers on a background task. It raises CardInserted with data read
 * from a newly inserted card, or CardRemoved when a watched reader empties. The constructor opens
 * the context that every later call shares, Start launches MonitorLoop, and Dispose cancels the
 * loop and releases the context. MonitorLoop selects readers by name, waits on
 * SCardGetStatusChange, and calls ReadFullCard on an insertion. ReadFullCard connects, selects
 * files, reads two of them through ReadEF and Transmit, and pulls text fields out of the raw bytes
 * with GetTolerantString and CleanAscii.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CHIFA_Library;

namespace DalvoNo.Core.Services
{
    /// <summary>
    /// Service Premium gérant la détection automatique des Cartes Chifa
    /// via SCardGetStatusChange pour non-bloquer l'interface utilisateur.
    /// </summary>
    public class ChifaNativeService : IDisposable
    {
        /// <summary>
        /// Created anew by each Start; Dispose cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _cts;

        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr pv1, IntPtr pv2, out IntPtr phContext);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        private static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int cbRecvLength);

        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        /// <summary>
        /// Both events are raised on the thread-pool task started by Start, so UI subscribers must
        /// marshal to their own thread.
        /// </summary>
        public event Action<ChifaData> CardInserted;
        public event Action CardRemoved;

        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        /// <summary>
        /// Layout matches the native reader-state record; rgbAtr is a fixed 36-byte inline array so
        /// each array element is marshalled at the right size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        /// <summary>
        /// Names are matched by case-sensitive substring. Only readers containing a word from the
        /// first list are watched, and the second list is checked at insertion, so a name with
        /// words from both lists is watched but its cards are never read.
        /// </summary>
        private readonly string[] _patientKeywords = new[] { "Gemalto", "Gemplus", "ACS", "OMNIKEY", "IDBridge", "CT7xx" };
        private readonly string[] _pharmacistKeywords = new[] { "Identiv", "SAM slot", "e-gate", "Token" };

        private const uint SCARD_SCOPE_SYSTEM = 2;
        private const uint SCARD_SHARE_SHARED = 2;
        private const uint SCARD_STATE_UNAWARE = 0x0000;
        private const uint SCARD_STATE_PRESENT = 0x0020;
        private const uint SCARD_STATE_EMPTY = 0x0010;
        private const uint SCARD_STATE_CHANGED = 0x0002;

        /// <summary>
        /// Set once by the constructor and shared by every PC/SC call here until Dispose releases
        /// it.
        /// </summary>
        private IntPtr _hContext = IntPtr.Zero;

        public ChifaNativeService()
        {
            SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _hContext);
        }

        public void Start()
        {
            _cts = new CancellationTokenSource();
            // The task is neither awaited nor stored; Start returns at once and the loop runs
            // until the token is cancelled.
            Task.Run(() => MonitorLoop(_cts.Token));
        }

        private void MonitorLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var allReaders = ListReaders();
                var patientReaders = allReaders.Where(r => _patientKeywords.Any(k => r.Contains(k))).ToArray();

                // With no matching reader the whole listing is retried every two seconds.
                if (patientReaders.Length == 0)
                {
                    Thread.Sleep(2000);
                    continue;
                }

                var readerStates = new SCARD_READERSTATE[patientReaders.Length];
                for (int i = 0; i < readerStates.Length; i++)
                {
                    readerStates[i].szReader = patientReaders[i];
                    // Starting from UNAWARE makes the first wait return the real state at once, so
                    // a card already inserted when monitoring starts is reported as an insertion.
                    readerStates[i].dwCurrentState = SCARD_STATE_UNAWARE;
                }

                while (!token.IsCancellationRequested)
                {
                    // The 1000 ms timeout bounds each wait so cancellation is seen within about a
                    // second; any non-zero result, such as a timeout, just repeats the wait.
                    int result = SCardGetStatusChange(_hContext, 1000, readerStates, (uint)readerStates.Length);

                    if (result == 0)
                    {
                        for (int i = 0; i < readerStates.Length; i++)
                        {
                            if ((readerStates[i].dwEventState & SCARD_STATE_CHANGED) == SCARD_STATE_CHANGED)
                            {
                                bool isPresent = (readerStates[i].dwEventState & SCARD_STATE_PRESENT) == SCARD_STATE_PRESENT;
                                bool wasPresent = (readerStates[i].dwCurrentState & SCARD_STATE_PRESENT) == SCARD_STATE_PRESENT;

                                bool isEmpty = (readerStates[i].dwEventState & SCARD_STATE_EMPTY) == SCARD_STATE_EMPTY;
                                bool wasEmpty = (readerStates[i].dwCurrentState & SCARD_STATE_EMPTY) == SCARD_STATE_EMPTY;

                                // Insertion and removal are edges between the acknowledged state
                                // and the new one: PRESENT absent before and set now is an
                                // insertion; other changes only update the state.
                                if (isPresent && !wasPresent)
                                {
                                    bool isPharmacist = _pharmacistKeywords.Any(k => readerStates[i].szReader.Contains(k));
                                    if (!isPharmacist)
                                    {
                                        // The card is read synchronously on the monitor thread, so
                                        // no further changes are handled until ReadFullCard and
                                        // the event handlers return.
                                        var cardData = ReadFullCard(readerStates[i].szReader);
                                        CardInserted?.Invoke(cardData);
                                    }
                                }
                                else if (isEmpty && !wasEmpty)
                                {
                                    CardRemoved?.Invoke();
                                }

                                // Acknowledging the new state makes the next call wait for a
                                // further change; without it the same change would be reported on
                                // every pass.
                                readerStates[i].dwCurrentState = readerStates[i].dwEventState;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns Success false when the connection fails or no 12-digit NSS is found, with
        /// ErrorMessage set if an exception escapes; the card handle is disconnected in finally in
        /// every case.
        /// </summary>
        public ChifaData ReadFullCard(string readerName)
        {
            var result = new ChifaData { Success = false, ReaderName = readerName };
            IntPtr hCard = IntPtr.Zero;

            try
            {
                if (SCardConnect(_hContext, readerName, SCARD_SHARE_SHARED, 0x03, out hCard, out uint protocol) != 0)
                    return result;

                // The protocol negotiated by SCardConnect goes into the request header used by
                // every Transmit below.
                var pci = new SCARD_IO_REQUEST { dwProtocol = protocol, cbPciLength = (uint)Marshal.SizeOf(typeof(SCARD_IO_REQUEST)) };
                // These two selection commands prepare the card before the file reads; their
                // responses are not checked.
                Transmit(hCard, ref pci, new byte[] { 0x00, 0xA4, 0x04, 0x00, 0x05, 0x43, 0x48, 0x49, 0x46, 0x41 });
                Transmit(hCard, ref pci, new byte[] { 0x00, 0xA4, 0x00, 0x00, 0x02, 0xDF, 0xC0 });
                
                var mainData = ReadEF(hCard, ref pci, new byte[] { 0x00, 0xA4, 0x00, 0x00, 0x02, 0x00, 0x30 }, 0x99); 
                string mainHex = BitConverter.ToString(mainData).Replace("-", "").ToUpper();
                string mainAscii = Encoding.ASCII.GetString(mainData);

                // NSS is the first run of 12 consecutive digits anywhere in the ASCII view of the
                // file, and it alone decides Success.
                result.NSS = System.Text.RegularExpressions.Regex.Match(mainAscii, @"\d{12}").Value;
                // Names and date are located by searching the hex view for a tag; see
                // GetTolerantString.
                result.Nom = GetTolerantString(mainHex, "E011");
                result.Prenom = GetTolerantString(mainHex, "E012");
                result.DateNaissance = FormatDate(GetTolerantString(mainHex, "E013"));

                var addrData = ReadEF(hCard, ref pci, new byte[] { 0x00, 0xA4, 0x00, 0x00, 0x02, 0x00, 0x32 }, 0x30);
                string addrHex = BitConverter.ToString(addrData).Replace("-", "").ToUpper();
                result.Adresse = GetTolerantString(addrHex, "E020");

                result.Success = !string.IsNullOrEmpty(result.NSS);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                if (hCard != IntPtr.Zero) SCardDisconnect(hCard, 0);
            }

            return result;
        }

        /// <summary>
        /// Finds the first occurrence of the tag in the hex text and decodes at most 80 hex digits
        /// (40 bytes) after its four characters, e.g. the tag followed by "414200" yields "AB"; a
        /// missing tag or a decoding error gives an empty string.
        /// </summary>
        private string GetTolerantString(string hex, string tag)
        {
            int idx = hex.IndexOf(tag);
            if (idx == -1) return "";
            try 
            {
                string potentialValue = hex.Substring(idx + 4, Math.Min(80, hex.Length - (idx + 4)));
                return CleanAscii(potentialValue);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Keeps printable bytes 32 to 126, skips bytes 127 and above and leading control bytes,
        /// and stops at the first control byte once text has started, so "00414207" decodes to
        /// "AB".
        /// </summary>
        private string CleanAscii(string hex)
        {
            StringBuilder sb = new StringBuilder();
            for(int i=0; i<hex.Length; i+=2)
            {
                byte b = Convert.ToByte(hex.Substring(i,2), 16);
                if (b >= 32 && b <= 126) sb.Append((char)b);
                else if (sb.Length > 0 && b < 32) break; 
            }
            return sb.ToString().Trim();
        }

        private string GetTlvUnicode(string hex, string tag)
        {
            int idx = hex.IndexOf(tag);
            if (idx == -1) return "";
            try 
            {
                int len = Convert.ToInt32(hex.Substring(idx + 4, 2), 16);
                string dataHex = hex.Substring(idx + 6, len * 2);
                byte[] bytes = Enumerable.Range(0, dataHex.Length / 2).Select(i => Convert.ToByte(dataHex.Substring(i * 2, 2), 16)).ToArray();
                return Encoding.Unicode.GetString(bytes).Replace("\0", "").Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Sends the file's selection command, then a five-byte read whose last byte requests len
        /// bytes, and returns that read's raw response; any exception yields an empty array.
        /// </summary>
        private byte[] ReadEF(IntPtr hCard, ref SCARD_IO_REQUEST pci, byte[] select, int len)
        {
            try
            {
                Transmit(hCard, ref pci, select);
                byte[] apdu = new byte[] { 0x00, 0xB0, 0x00, 0x00, (byte)len };
                return Transmit(hCard, ref pci, apdu);
            }
            catch { return Array.Empty<byte>(); }
        }

        /// <summary>
        /// Same 2/2/4 reshaping as the library classes; null and other lengths are returned
        /// unchanged.
        /// </summary>
        private string FormatDate(string d) => (d?.Length == 8) ? $"{d.Substring(0,2)}/{d.Substring(2,2)}/{d.Substring(4,4)}" : d;

        /// <summary>
        /// recvLen goes in as the 256-byte buffer size and comes back as the received length, so
        /// only the bytes actually returned are kept.
        /// </summary>
        private byte[] Transmit(IntPtr hCard, ref SCARD_IO_REQUEST pci, byte[] apdu)
        {
            byte[] recv = new byte[256];
            int recvLen = recv.Length;
            SCardTransmit(hCard, ref pci, apdu, apdu.Length, IntPtr.Zero, recv, ref recvLen);
            return recv.Take(recvLen).ToArray();
        }

        /// <summary>
        /// Uses two calls: the first, with a null buffer, reports the size needed, and the second
        /// fills the buffer with NUL-separated names. Splitting drops the empty entries left by the
        /// terminating NULs.
        /// </summary>
        private string[] ListReaders()
        {
            uint len = 0;
            SCardListReaders(_hContext, null, null, ref len);
            if (len == 0) return Array.Empty<string>();
            byte[] buffer = new byte[len];
            SCardListReaders(_hContext, null, buffer, ref len);
            return Encoding.ASCII.GetString(buffer).Split('\0').Where(s => !string.IsNullOrEmpty(s)).ToArray();
        }

        /// <summary>
        /// Cancels the monitor and releases the shared context, skipping the release when the
        /// context is zero.
        /// </summary>
        public void Dispose()
        {
            _cts?.Cancel();
            if (_hContext != IntPtr.Zero) SCardReleaseContext(_hContext);
        }
    }
}
