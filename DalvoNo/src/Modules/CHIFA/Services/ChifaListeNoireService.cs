/*
 * Checks a card serial number against two blacklist tables of the CHIFA Officine database and
 * reports whether it was found, with a reason only when the second table holds it.
 */
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.CHIFA.Services;

public class ChifaListeNoireResult
{
    public bool Verifie { get; set; }
    public bool EnListeNoire { get; set; }
    public string? Motif { get; set; }
}

public static class ChifaListeNoireService
{
    /// <summary>Cherche le numéro de série de la carte dans les listes noires de la base CHIFA Officine.</summary>
    public static async Task<ChifaListeNoireResult> VerifierAsync(string numSerie)
    {
        var serie = numSerie.Trim();
        await using var ctx = new Models.ChifaOfficineContext();
        var ln2 = await ctx.ListeNoire2s.AsNoTracking().Where(l => l.NumSerie.Trim() == serie).Select(l => new { l.Motif }).FirstOrDefaultAsync();
        // Serials are trimmed on both sides so padded values still match, and the first table is
        // queried only when the second had no match.
        var enListe = ln2 != null || await ctx.ListeNoires.AsNoTracking().AnyAsync(l => l.NumSerie.Trim() == serie);
        return new ChifaListeNoireResult { Verifie = true, EnListeNoire = enListe, Motif = ln2?.Motif };
    }
}
