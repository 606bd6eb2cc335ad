/*
 * Watches each PC/SC smart-card reader known to the system through winscard.dll and raises
 * CardInserted or CardRemoved with the reader name on each transition. The constructor opens a
 * system-scope context. Start launches a polling loop on a pool thread, but only when that context
 * was obtained, and Dispose cancels the loop and releases the context. The loop lists readers once
 * when it starts, so readers plugged in later are not watched.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace DalvoNo.Core.Services
{
    public class ChifaCardMonitor : IDisposable
    {
        /// <summary>
        /// Sequential ANSI layout, passed as an array to SCardGetStatusChange; field order and the
        /// 36-byte ATR buffer must match the native reader-state structure for marshaling to work.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr; // ATR max size is 32
        }

        private const uint SCARD_SCOPE_SYSTEM = 0x00000002;
        private const uint SCARD_STATE_UNAWARE = 0x00000000;
        private const uint SCARD_STATE_PRESENT = 0x00000020;
        private const uint SCARD_STATE_EMPTY = 0x00000010;
        private const uint SCARD_STATE_CHANGED = 0x00000002;

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);

        private IntPtr _hContext = IntPtr.Zero;
        private CancellationTokenSource _cts;

        public event Action<string> CardInserted;
        public event Action<string> CardRemoved;

        public ChifaCardMonitor()
        {
            // The return code is ignored; on failure _hContext stays zero and Start does nothing.
            SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _hContext);
        }

        public void Start()
        {
            if (_hContext == IntPtr.Zero) return;
            _cts = new CancellationTokenSource();
            Task.Run(() => MonitorLoop(_cts.Token));
        }

        private void MonitorLoop(CancellationToken token)
        {
            string[] readers = ListReaders();
            // With no reader present the loop ends at once and no events are ever raised.
            if (readers.Length == 0) return;

            SCARD_READERSTATE[] states = new SCARD_READERSTATE[readers.Length];
            for (int i = 0; i < readers.Length; i++)
            {
                states[i].szReader = readers[i];
                // Starting from UNAWARE makes the first call return the current state at once; a
                // card already in a reader then counts as an insertion, because the stored state
                // lacks the PRESENT bit.
                states[i].dwCurrentState = SCARD_STATE_UNAWARE;
            }

            while (!token.IsCancellationRequested)
            {
                // Waits up to 1000 ms; any non-zero result, a timeout included, just repeats the
                // wait, so cancellation is noticed within about a second.
                int rv = SCardGetStatusChange(_hContext, 1000, states, (uint)states.Length);
                if (rv == 0) // SUCCESS
                {
                    for (int i = 0; i < states.Length; i++)
                    {
                        if ((states[i].dwEventState & SCARD_STATE_CHANGED) == SCARD_STATE_CHANGED)
                        {
                            string readerName = states[i].szReader;
                            // An event fires only when the PRESENT or EMPTY bit is newly set
                            // compared with the stored state; the event state is then stored as
                            // the state for the next call.
                            if ((states[i].dwEventState & SCARD_STATE_PRESENT) == SCARD_STATE_PRESENT && 
                                (states[i].dwCurrentState & SCARD_STATE_PRESENT) != SCARD_STATE_PRESENT)
                            {
                                // Card Inserted
                                CardInserted?.Invoke(readerName);
                            }
                            else if ((states[i].dwEventState & SCARD_STATE_EMPTY) == SCARD_STATE_EMPTY &&
                                     (states[i].dwCurrentState & SCARD_STATE_EMPTY) != SCARD_STATE_EMPTY)
                            {
                                // Card Removed
                                CardRemoved?.Invoke(readerName);
                            }

                            // Update current state
                            states[i].dwCurrentState = states[i].dwEventState;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first call asks for the buffer size, the second fills it with reader names separated
        /// by NUL and ended by a double NUL; splitting on NUL and dropping empty pieces leaves the
        /// names.
        /// </summary>
        private string[] ListReaders()
        {
            uint pcchReaders = 0;
            SCardListReaders(_hContext, null, null, ref pcchReaders);
            if (pcchReaders == 0) return new string[0];

            byte[] readers = new byte[pcchReaders];
            SCardListReaders(_hContext, null, readers, ref pcchReaders);

            string s = Encoding.ASCII.GetString(readers);
            return s.Split('\0').Where(r => !string.IsNullOrEmpty(r)).ToArray();
        }

        public void Dispose()
        {
            // The loop checks the token only between waits, so it stops after its current wait
            // returns.
            _cts?.Cancel();
            if (_hContext != IntPtr.Zero)
            {
                SCardReleaseContext(_hContext);
            }
        }
    }
}
