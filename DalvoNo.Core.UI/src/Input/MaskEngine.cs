using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DalvoNo.Core.UI.Input
{
    /// <summary>
    /// Mask editing engine for the entry controls.
    /// Masks use the .NET mask-token syntax: 0 digit (required), 9 digit
    /// (optional), # optional digit or sign, L letter, ? optional letter,
    /// A alphanumeric, a optional alphanumeric, &amp; printable, C optional
    /// printable, &lt; lowercase, &gt; uppercase, | case off, \ escape;
    /// . , : / $ become the culture's separators and currency symbol; any other
    /// character is a literal separator.
    /// </summary>
    internal sealed class MaskEngine
    {
        /// <summary>
        /// One mask cell. Literals use Literal and ignore the rest; edit cells use Accepts,
        /// Required, Case and Value.
        /// </summary>
        private sealed class Pos
        {
            public bool IsLiteral;
            public char Literal;
            public Predicate<char> Accepts;
            public bool Required;
            public CaseUpper Case;
            /// <summary>
            /// Null means the cell is empty; literals never get a Value.
            /// </summary>
            public char? Value;
        }

        private enum CaseUpper { None, Upper, Lower }

        private readonly CultureInfo _culture;
        private readonly char _prompt;
        private readonly List<Pos> _pos = new List<Pos>();

        public MaskEngine(string mask, char prompt, CultureInfo culture,
                          IEnumerable<MaskRule> customRules)
        {
            // A null culture falls back to the current culture, which sets the separators and
            // currency symbol at parse time.
            _culture = culture ?? CultureInfo.CurrentCulture;
            _prompt = prompt;
            Parse(mask ?? string.Empty, customRules);
        }

        // ---------- metadata ----------

        public int Length            => _pos.Count;
        public char Prompt           => _prompt;
        /// <summary>
        /// True when no edit cell holds a character; literals do not count.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                for (int i = 0; i < _pos.Count; i++)
                    if (!_pos[i].IsLiteral && _pos[i].Value.HasValue) return false;
                return true;
            }
        }
        /// <summary>
        /// Only required cells matter, so a mask with only optional cells is complete while empty.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                for (int i = 0; i < _pos.Count; i++)
                    if (!_pos[i].IsLiteral && _pos[i].Required && !_pos[i].Value.HasValue) return false;
                return true;
            }
        }
        /// <summary>
        /// Unlike IsComplete, optional cells must also be filled.
        /// </summary>
        public bool IsFull
        {
            get
            {
                for (int i = 0; i < _pos.Count; i++)
                    if (!_pos[i].IsLiteral && !_pos[i].Value.HasValue) return false;
                return true;
            }
        }
        public int EditCount
        {
            get { int n = 0; for (int i = 0; i < _pos.Count; i++) if (!_pos[i].IsLiteral) n++; return n; }
        }
        public int FilledCount
        {
            get { int n = 0; for (int i = 0; i < _pos.Count; i++) if (!_pos[i].IsLiteral && _pos[i].Value.HasValue) n++; return n; }
        }

        // ---------- parsing ----------

        private void Parse(string mask, IEnumerable<MaskRule> customRules)
        {
            var rules = new Dictionary<char, MaskRule>();
            // A later rule with the same symbol replaces an earlier one; rules with a null
            // character are ignored.
            if (customRules != null)
                foreach (var r in customRules)
                    if (r != null && r.Symbol != '\0') rules[r.Symbol] = r;

            var nf = _culture.NumberFormat;
            var df = _culture.DateTimeFormat;
            var cs = CaseUpper.None;

            for (int i = 0; i < mask.Length; i++)
            {
                char ch = mask[i];
                MaskRule cr;
                // Custom rules are checked before built-in tokens, so a rule can redefine '0', '>'
                // or a separator.
                if (rules.TryGetValue(ch, out cr))
                { AddEdit(cr.Accepts, cr.Required, cs); continue; }

                switch (ch)
                {
                    case '\\':
                        // A trailing backslash with nothing after it becomes a literal backslash.
                        AddLiteral(i + 1 < mask.Length ? mask[++i] : '\\');
                        break;
                    // Case switches add no cell; they apply to every edit cell after them until
                    // the next switch.
                    case '>': cs = CaseUpper.Upper; break;
                    case '<': cs = CaseUpper.Lower; break;
                    case '|': cs = CaseUpper.None; break;
                    case '0': AddEdit(IsDigit, true, cs); break;
                    case '9': AddEdit(IsDigit, false, cs); break;
                    case '#': AddEdit(IsDigitOrSign, false, cs); break;
                    case 'L': AddEdit(IsLetter, true, cs); break;
                    case '?': AddEdit(IsLetter, false, cs); break;
                    case '&': AddEdit(IsPrintable, true, cs); break;
                    case 'C': AddEdit(IsPrintable, false, cs); break;
                    case 'A': AddEdit(IsLetterOrDigit, true, cs); break;
                    case 'a': AddEdit(IsLetterOrDigit, false, cs); break;
                    // Culture separators may be several characters long, and each character
                    // becomes its own literal cell.
                    case '.': AddLiteral(nf.NumberDecimalSeparator); break;
                    case ',': AddLiteral(nf.NumberGroupSeparator); break;
                    case ':': AddLiteral(df.TimeSeparator); break;
                    case '/': AddLiteral(df.DateSeparator); break;
                    case '$': AddLiteral(nf.CurrencySymbol); break;
                    default: AddLiteral(ch); break; // any other char = literal
                }
            }
        }

        private void AddEdit(Predicate<char> accepts, bool required, CaseUpper cs)
            => _pos.Add(new Pos { Accepts = accepts, Required = required, Case = cs });

        private void AddLiteral(char c) => _pos.Add(new Pos { IsLiteral = true, Literal = c });

        /// <summary>
        /// An empty culture string adds no cells, so the mask gets shorter.
        /// </summary>
        private void AddLiteral(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (char c in s) AddLiteral(c);
        }

        /// <summary>
        /// Only ASCII digits are accepted, not other Unicode digits.
        /// </summary>
        private static bool IsDigit(char c) => c >= '0' && c <= '9';

        private static bool IsDigitOrSign(char c) => IsDigit(c) || c == '+' || c == '-';
        private static bool IsLetter(char c) => char.IsLetter(c);
        private static bool IsLetterOrDigit(char c) => char.IsLetter(c) || IsDigit(c);
        private static bool IsPrintable(char c) => !char.IsControl(c);

        // ---------- navigation ----------

        private bool IsEdit(int index) => index >= 0 && index < _pos.Count && !_pos[index].IsLiteral;

        /// <summary>First edit position at/after 'from' (forward) or at/before (backward). -1 if none.</summary>
        public int FindEdit(int from, bool forward)
        {
            if (forward)
            {
                // A negative start begins at 0.
                for (int i = Math.Max(0, from); i < _pos.Count; i++) if (!_pos[i].IsLiteral) return i;
            }
            else
            {
                // A start past the end begins at the last cell; a negative start finds nothing.
                for (int i = Math.Min(from, _pos.Count - 1); i >= 0; i--) if (!_pos[i].IsLiteral) return i;
            }
            return -1;
        }

        /// <summary>Index of the first unfilled edit position (or Length if all filled).</summary>
        public int FirstEmptyEdit()
        {
            for (int i = 0; i < _pos.Count; i++)
                if (!_pos[i].IsLiteral && !_pos[i].Value.HasValue) return i;
            return _pos.Count;
        }

        /// <summary>Skip literal positions.</summary>
        private int SkipLiterals(int from)
        {
            // May return Length when only literals remain.
            int i = from;
            while (i < _pos.Count && _pos[i].IsLiteral) i++;
            return i;
        }

        // ---------- editing ----------

        private char ApplyCase(Pos p, char c)
        {
            switch (p.Case)
            {
                case CaseUpper.Upper: return char.ToUpper(c, _culture);
                case CaseUpper.Lower: return char.ToLower(c, _culture);
                default: return c;
            }
        }

        /// <summary>Places <paramref name="input"/> at/after <paramref name="index"/>.
        /// Returns true when a character was accepted; the caret is advanced past
        /// the filled cell and any following literals.</summary>
        public bool Place(int index, char input, out int caret)
        {
            // Out-of-range indexes are clamped, so typing past the end simply fails.
            index = Clamp(index);
            int pos = FindEdit(index, true);
            if (pos < 0)
            {
                caret = index;
                return false;
            }
            // Case is applied before the check, so a lower-case letter can satisfy an upper-case
            // cell.
            char c = ApplyCase(_pos[pos], input);
            if (_pos[pos].Accepts(c))
            {
                _pos[pos].Value = c;
                caret = SkipLiterals(pos + 1);
                return true;
            }
            // The separator just before the caret was typed: stay put.
            if (index > 0 && _pos[index - 1].IsLiteral && _pos[index - 1].Literal == input)
            {
                caret = index;
                return false;
            }
            // A matching literal further on: move the caret past it.
            for (int i = index; i < _pos.Count; i++)
            {
                if (_pos[i].IsLiteral && _pos[i].Literal == input)
                {
                    caret = i + 1;
                    return false;
                }
            }
            caret = index;
            return false;
        }

        /// <summary>Backspace: clears the cell before the caret and moves
        /// the caret to it. Returns true when the cell held a character.</summary>
        public bool Backspace(ref int caret)
        {
            // Looks back from the cell before the caret, so literals between are skipped over.
            int pos = FindEdit(caret - 1, false);
            if (pos < 0) return false;
            bool changed = _pos[pos].Value.HasValue;
            _pos[pos].Value = null;
            caret = pos;
            // caret equals pos here, so the result comes down to whether the cell held a value.
            return changed || caret != pos;
        }

        /// <summary>Forward delete: clears the cell under the caret. Returns true when changed.</summary>
        public bool Delete(int caret)
        {
            // Unlike Backspace, the caret is not moved.
            int pos = FindEdit(caret, true);
            if (pos < 0) return false;
            bool changed = _pos[pos].Value.HasValue;
            _pos[pos].Value = null;
            return changed;
        }

        /// <summary>Clears the cell under the caret and advances the caret past it
        /// and any following literals.</summary>
        public bool ClearAndAdvance(ref int caret)
        {
            // Always reports a change when an edit cell exists, even if it was already empty.
            int pos = FindEdit(caret, true);
            if (pos < 0) return false;
            _pos[pos].Value = null;
            caret = SkipLiterals(pos + 1);
            return true;
        }

        /// <summary>Clears edit positions in [start, end) — used for selection delete.</summary>
        public bool Clear(int start, int end)
        {
            bool changed = false;
            start = Clamp(start);
            // Start is clamped to at least 0 and end to at most Length; an end at or below start
            // clears nothing.
            end = Math.Min(end, _pos.Count);
            for (int i = start; i < end; i++)
                if (!_pos[i].IsLiteral && _pos[i].Value.HasValue) { _pos[i].Value = null; changed = true; }
            return changed;
        }

        public void Reset()
        {
            for (int i = 0; i < _pos.Count; i++) if (!_pos[i].IsLiteral) _pos[i].Value = null;
        }

        // ---------- value <-> buffer ----------

        /// <summary>Loads a value string into the cells: each input character is
        /// placed as if typed; the prompt character skips a cell, leaving it empty.</summary>
        public void LoadValue(string text)
        {
            // Loading always starts from empty cells, so a null or empty text clears the field.
            Reset();
            if (string.IsNullOrEmpty(text)) return;
            int caret = 0;
            foreach (char ch in text)
            {
                if (caret >= _pos.Count) break;
                // The prompt character keeps the cell empty, so values saved with prompts load
                // back with the same gaps.
                if (ch == _prompt)
                {
                    int pos = FindEdit(caret, true);
                    caret = pos < 0 ? _pos.Count : SkipLiterals(pos + 1);
                    continue;
                }
                // Characters that fail every cell are dropped, while matching literals move the
                // caret forward.
                Place(caret, ch, out caret);
            }
        }

        /// <summary>
        /// Empty cells show the prompt, or a space so the text keeps its full width.
        /// </summary>
        public string ToDisplay(bool showPrompt)
        {
            var sb = new StringBuilder(_pos.Count);
            foreach (var p in _pos)
            {
                if (p.IsLiteral) sb.Append(p.Literal);
                else sb.Append(p.Value ?? (showPrompt ? _prompt : ' '));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Without prompts, empty cells are left out entirely, so later characters move left in the
        /// result.
        /// </summary>
        public string ToValue(MaskValueFormat format)
        {
            bool literals = format == MaskValueFormat.IncludeLiterals ||
                            format == MaskValueFormat.IncludePromptAndLiterals;
            bool prompts = format == MaskValueFormat.IncludePrompt ||
                           format == MaskValueFormat.IncludePromptAndLiterals;
            var sb = new StringBuilder(_pos.Count);
            foreach (var p in _pos)
            {
                if (p.IsLiteral) { if (literals) sb.Append(p.Literal); continue; }
                if (p.Value.HasValue) sb.Append(p.Value.Value);
                else if (prompts) sb.Append(_prompt);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Length itself is allowed, as the caret position past the end.
        /// </summary>
        private int Clamp(int index) => index < 0 ? 0 : (index > _pos.Count ? _pos.Count : index);
    }

    /// <summary>
    /// A user-defined mask token. The engine recognises its Symbol as an
    /// editable cell. Pattern is a .NET regex fragment matched against a single
    /// character, e.g. "[A-Z]" or "[0-9]".
    /// </summary>
    public sealed class MaskRule
    {
        public char   Symbol   { get; set; }
        public bool   Required { get; set; } = true;
        private string _pattern;
        private Regex  _compiled;
        public string Pattern
        {
            get => _pattern;
            set { _pattern = value; _compiled = null; }
        }

        internal bool Accepts(char c)
        {
            if (string.IsNullOrEmpty(_pattern)) return false;
            // Compiled on first use and reset when Pattern changes; a bad pattern throws here, not
            // when it is set.
            if (_compiled == null)
                _compiled = new Regex("^(?:" + _pattern + ")$", RegexOptions.CultureInvariant);
            return _compiled.IsMatch(c.ToString());
        }
    }
}
