/*
 * Checks MaskEngine, which holds one cell per mask position, either a literal or an edit cell with
 * a rule, and accepts typed characters one at a time. Place puts a character at a caret and
 * returns the next caret through out, while Backspace moves the caret back by ref. LoadValue fills
 * the cells from a whole string. ToDisplay and ToValue render the cells with or without prompts
 * and literals. The built-in masks come from Masks, and a MaskRule adds a symbol defined by a
 * regular expression.
 */
using System.Globalization;
using DalvoNo.Core.UI.Input;

namespace CoreUI.Tests;

public class MaskEngineTests
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private static MaskEngine Type(string mask, string keys)
    {
        // The prompt '_' marks empty edit cells; null means no custom rules.
        var engine = new MaskEngine(mask, '_', Fr, null);
        int caret = 0;
        // Each Place starts from the caret the previous one returned, as typing does.
        foreach (char k in keys) engine.Place(caret, k, out caret);
        return engine;
    }

    [Fact]
    public void DateMask_AcceptsDigits_AndFormatsTheValueFourWays()
    {
        var e = Type(Masks.DateFr, "2512");

        // Four digits fill day and month, and the literals between them are stepped over without
        // being typed.
        Assert.Equal("25/12/____", e.ToDisplay(showPrompt: true));
        // Without prompts or literals, only the typed digits remain.
        Assert.Equal("2512", e.ToValue(MaskValueFormat.ExcludePromptAndLiterals));
        // Separators are kept but prompts are not, so the trailing '/' stays and the empty year
        // disappears.
        Assert.Equal("25/12/", e.ToValue(MaskValueFormat.IncludeLiterals));
        // All eight edit cells are kept, the empty ones as '_', with no separators.
        Assert.Equal("2512____", e.ToValue(MaskValueFormat.IncludePrompt));
        Assert.Equal("25/12/____", e.ToValue(MaskValueFormat.IncludePromptAndLiterals));
        Assert.False(e.IsComplete);

        // Caret 6 is the first year cell, right after "25/12/".
        int caret = 6;
        foreach (char k in "2026") e.Place(caret, k, out caret);
        Assert.True(e.IsComplete);
        Assert.Equal("25/12/2026", e.ToDisplay(showPrompt: false));
    }

    [Fact]
    public void DateMask_RefusesLetters_AndATypedSeparatorJumpsToTheNextPart()
    {
        var e = new MaskEngine(Masks.DateFr, '_', Fr, null);

        // A letter in a digit cell is refused and the caret stays where it was.
        Assert.False(e.Place(0, 'x', out int caret));
        Assert.Equal(0, caret);
        Assert.True(e.IsEmpty);

        e.Place(0, '5', out caret);          // "5_/__/____", caret 1
        // A typed separator is not stored, so Place returns false, but the caret still jumps past
        // the next literal.
        Assert.False(e.Place(caret, '/', out caret));
        Assert.Equal(3, caret);              // past the first separator
        e.Place(caret, '1', out caret);
        Assert.Equal("5_/1_/____", e.ToDisplay(true));
    }

    [Fact]
    public void NumericMask_UsesTheCultureDecimalSeparator_AndTakesASignOnlyInHash()
    {
        // '#' digit or sign, '9' optional digit, '0' required digit; '.' is the culture's separator.
        var e = Type("#990.00", "-1,5");

        // '-' takes the '#' cell and '1' the first '9'. The typed comma jumps to the decimals,
        // where '5' fills the first cell, leaving the second '9', the '0' and the last decimal
        // empty.
        Assert.Equal("-1__,5_", e.ToDisplay(true));
        // Only the sign and the two typed digits are kept.
        Assert.Equal("-15", e.ToValue(MaskValueFormat.ExcludePromptAndLiterals));
        Assert.Equal("-1,5", e.ToValue(MaskValueFormat.IncludeLiterals));
        Assert.False(e.IsComplete);          // the required units digit and second decimal are empty

        // Without a '#' cell the sign has nowhere to go.
        var refused = new MaskEngine("990.00", '_', Fr, null);
        Assert.False(refused.Place(0, '-', out _));
    }

    [Fact]
    public void LotCodeMask_UppercasesLetters_AndLoadValueDropsWhatNoCellTakes()
    {
        var e = new MaskEngine(Masks.LotCode, '_', Fr, null);

        // Letters are uppercased. '1' after "ab", '?' and 'x' are dropped because the cell reached
        // at that point does not take them, while '-' matches the literal.
        e.LoadValue("ab1cde?-12x34");

        Assert.Equal("ABCDE-1234", e.ToDisplay(true));
        // Every edit cell is filled.
        Assert.True(e.IsFull);
    }

    [Fact]
    public void Backspace_SkipsBackOverSeparators_AndPromptInLoadValueKeepsAGap()
    {
        var e = new MaskEngine(Masks.DateFr, '_', Fr, null);
        // A '_' in the loaded value leaves its cell empty instead of being dropped, so the
        // characters after it keep their positions.
        e.LoadValue("1_0_2026");
        Assert.Equal("1_/0_/2026", e.ToDisplay(true));

        int caret = 3;                       // just after "1_/"
        // Although nothing is erased, the caret still moves back over the separator and that empty
        // cell, to 1.
        Assert.False(e.Backspace(ref caret)); // the cell before the separator was already empty
        Assert.Equal(1, caret);
        // From caret 1, the '1' is erased and true is returned.
        Assert.True(e.Backspace(ref caret));
        Assert.Equal("__/0_/2026", e.ToDisplay(true));
    }

    [Fact]
    public void CustomRule_DefinesAnEditCell_ByRegex()
    {
        var hexa = new MaskRule { Symbol = 'H', Pattern = "[0-9A-F]" };
        // The leading '>' uppercases what follows, and '-' is a literal between two pairs of H
        // cells.
        var e = new MaskEngine(">HH-HH", '_', Fr, new[] { hexa });
        int caret = 0;
        // 'g' matches no H pattern and is refused, so only four characters land.
        foreach (char k in "1fg2b") e.Place(caret, k, out caret);

        Assert.Equal("1F-2B", e.ToDisplay(true));
    }
}
