using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.CodesCnas;

public enum EtatCodeCnas { Inconnu, Present, Absent }

/// <summary>Code CNAS de chaque médicament, lu une fois à la première demande.</summary>
public static class ProduitsCodesCnasCache
{
    private static readonly Lazy<Dictionary<Guid, string>> Codes = new(() =>
    {
        using var db = new AppDbContext();
        return db.Set<SPMedicament>().AsNoTracking().ToDictionary(m => m.Id, m => m.CodeCNAS);
    });

    /// <summary>Inconnu pour un produit qui n'est pas un médicament (ou Guid.Empty).</summary>
    public static EtatCodeCnas Etat(Guid produitId, out string? code)
    {
        code = null;
        if (produitId == Guid.Empty || !Codes.Value.TryGetValue(produitId, out var c)) return EtatCodeCnas.Inconnu;
        code = c;
        return string.IsNullOrWhiteSpace(c) ? EtatCodeCnas.Absent : EtatCodeCnas.Present;
    }
}
