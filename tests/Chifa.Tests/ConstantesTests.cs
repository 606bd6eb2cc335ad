/*
 * Checks the clipboard regex constants on sample strings. A barcode needs the leading marker, a
 * designation rejects text with a space and digits, and a price matches 1.5 but neither 5 nor
 * 0.50.
 */
using System.Text.RegularExpressions;
using GarreDex.Core;

namespace Chifa.Tests;

public class ConstantesTests
{
    [Theory]
    [InlineData(Constantes.REGEX_CODE_BARRE, ">12345P", true)]
    [InlineData(Constantes.REGEX_CODE_BARRE, "12345", false)]
    [InlineData(Constantes.REGEX_DESIGNATION, "DOLIPRANE", true)]
    [InlineData(Constantes.REGEX_DESIGNATION, "DOLIPRANE 500", false)]
    [InlineData(Constantes.REGEX_PRIX, "1.5", true)]
    [InlineData(Constantes.REGEX_PRIX, "5", false)]
    [InlineData(Constantes.REGEX_PRIX, "0.50", false)]
    public void Les_motifs_du_presse_papiers_suivent_leurs_regles(string motif, string texte, bool reconnu)
    {
        Assert.Equal(reconnu, Regex.IsMatch(texte, motif));
    }
}
