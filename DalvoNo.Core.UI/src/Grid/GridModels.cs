using System;
using System.Windows.Input;

namespace DalvoNo.Core.UI.Grid {
    /// <summary>An ICommand over an execute delegate.</summary>
    internal sealed class RelayCommand : ICommand {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute) {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged {
            add { }
            remove { }
        }

        /// <summary>
        /// Always executable, so the change event is never raised and its accessors do nothing.
        /// </summary>
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => _execute(parameter);
    }

    internal static class GridValueComparer {
        /// <summary>Orders two cell values — null first, then the typed comparison a grid sort wants.</summary>
        public static int Compare(object a, object b) {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            // The direct comparison is used only for same-type values; mixed types such as int and
            // double go through the guarded path.
            if (a is IComparable ca && a.GetType() == b.GetType()) return ca.CompareTo(b);
            // CompareTo commonly throws ArgumentException for a foreign type; catching it lets the
            // string comparison settle mixed columns.
            if (a is IComparable cc) {
                try {
                    return cc.CompareTo(b);
                }
                catch {
                    /* mixed types — fall through to the string comparison */
                }
            }

            // Culture-aware text ordering, so results can vary with the current culture.
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
        }
    }

    /// <summary>Maps text to WinAnsi (Windows-1252) single-byte codes; characters without a code are dropped.</summary>
    internal static class WinAnsi {
        /// <summary>WinAnsi code points for 128–159 (the area Latin-1 leaves undefined).</summary>
        private static readonly char[] HighBlock =
            { '€', '\0', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\0', 'Ž', '\0',
              '\0', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\0', 'ž', 'Ÿ' };

        /// <summary>True when the character has an encoding and can be emitted into a stream.</summary>
        public static bool TryMap(char c, out byte b) {
            // Control characters map to themselves so content streams keep their newlines.
            if (c is '\n' or '\r' or '\t') {
                b = (byte)c;
                return true;
            }

            if (c >= ' ' && c <= '~') {
                b = (byte)c;
                return true;
            }

            // From A0 to FF, WinAnsi matches Latin-1, so the char value is the byte.
            if (c >= '\u00A0' && c <= '\u00FF') {
                b = (byte)c;
                return true;
            }

            for (int i = 0; i < HighBlock.Length; i++)
                if (HighBlock[i] == c && c != '\0') {
                    b = (byte)(128 + i);
                    return true;
                }

            b = 0;
            return false;
        }

        public static byte[] Bytes(string text) {
            if (string.IsNullOrEmpty(text)) return Array.Empty<byte>();
            var buf = new byte[text.Length];
            int n = 0;
            for (int i = 0; i < text.Length; i++)
                if (TryMap(text[i], out byte b))
                    buf[n++] = b;
            // The array is copied only when characters were dropped.
            if (n == buf.Length) return buf;
            var trimmed = new byte[n];
            Array.Copy(buf, trimmed, n);
            return trimmed;
        }
    }
}
