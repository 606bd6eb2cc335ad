using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Etiquettes;

/// <summary>Informations d'un lot, résolues depuis sa ligne d'entrée, pour composer l'étiquette.</summary>
public sealed class EtiquetteLotInfos
{
    /// <summary>Champs effectivement lus depuis la BDD : tant qu'aucun champ d'étiquette n'est coché, la
    /// ligne d'entrée n'est pas interrogée (pas de charge pour les étiquetages qui n'en ont pas besoin).</summary>
    public const ChampsEtiquette ChampsLus = ChampsEtiquette.Employe | ChampsEtiquette.RangLot
        | ChampsEtiquette.TypePiece | ChampsEtiquette.NumeroPiece | ChampsEtiquette.DatePiece
        | ChampsEtiquette.Fournisseur | ChampsEtiquette.NumeroLot;

    public int? EmployeId { get; set; }
    public int Rang { get; set; }
    public int TotalLots { get; set; }
    public TypeEntree? TypePiece { get; set; }
    public string? NumeroPiece { get; set; }
    public DateTime? DatePiece { get; set; }
    public string? Fournisseur { get; set; }
    public string? Lot { get; set; }

    /// <summary>Texte complémentaire imprimable (E[id], rangement, total), sans le N° de lot.</summary>
    public string TexteSaisie(ChampsEtiquette champs)
    {
        var sb = new StringBuilder();
        if (champs.HasFlag(ChampsEtiquette.Employe) && EmployeId is { } e)
            sb.Append("E[").Append(e).Append(']');
        // The rank is printed only when both numbers are positive, so an unranked lot adds
        // nothing, e.g. rank 2 of 3 prints "2/3".
        if (champs.HasFlag(ChampsEtiquette.RangLot) && Rang > 0 && TotalLots > 0)
            sb.Append(Rang).Append('/').Append(TotalLots);
        return sb.ToString();
    }

    /// <summary>Bandes imprimées sous l'expiration : le N° de lot, puis la pièce d'entrée (type, numéro, date,
    /// fournisseur abrégé).</summary>
    public IReadOnlyList<string> Bandes(ChampsEtiquette champs)
    {
        var bandes = new List<string>();
        if (champs.HasFlag(ChampsEtiquette.NumeroLot) && !string.IsNullOrWhiteSpace(Lot)) bandes.Add("Lot: " + Lot);
        var piece = string.Join(" ", new[]
        {
            champs.HasFlag(ChampsEtiquette.TypePiece) ? TypePiece?.ToString() : null,
            champs.HasFlag(ChampsEtiquette.NumeroPiece) ? NumeroPiece : null,
            champs.HasFlag(ChampsEtiquette.DatePiece) ? DatePiece?.ToString("dd/MM/yy") : null,
            champs.HasFlag(ChampsEtiquette.Fournisseur) ? Abreger(Fournisseur) : null,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (piece.Length > 0) bandes.Add(piece);
        return bandes;
    }

    /// <summary>Nom du fournisseur réduit à ses 5 premières lettres alphanumériques.</summary>
    public static string? Abreger(string? nom)
    {
        if (string.IsNullOrWhiteSpace(nom)) return null;
        var sb = new StringBuilder(5);
        foreach (var c in nom)
        {
            // Letters and digits are upper-cased and kept, everything else is skipped; for example
            // "b.m-s pharma" gives "BMSPH".
            if (char.IsLetterOrDigit(c)) { sb.Append(char.ToUpperInvariant(c)); if (sb.Length == 5) break; }
        }
        // A name with no letter or digit gives null rather than an empty string.
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>Position (1‑indexée) et total des lots du produit : classement du moins périmé au plus frais.</summary>
    public static (int Rang, int Total) Classer(int lotId, IEnumerable<(int Id, DateTime? Exp)> lots)
    {
        // A lot with no expiry sorts after every dated lot; ties on date are broken by Id so the
        // rank stays stable between calls.
        var classes = lots.Select(l => ((int Id, DateTime? Exp))l)
            .OrderBy(l => l.Exp ?? DateTime.MaxValue).ThenBy(l => l.Id).ToList();
        int i = classes.FindIndex(l => l.Id == lotId);
        // An Id absent from the list gives (0, 0), which the text output treats as no rank.
        return i < 0 ? (0, 0) : (i + 1, classes.Count);
    }

    /// <summary>Résout les informations d'étiquetage pour un code-barres, ou null s'il ne correspond pas à une
    /// ligne d'entrée. Toutes les lectures sont en AsNoTracking (jamais de modification de l'entrée) ; le
    /// <paramref name="champs"/> coché détermine les requêtes réellement exécutées.
    /// <paramref name="fabrique"/> ouvre un DbContext propre pour la lecture ; null utilise une connexion
    /// créée ici.</summary>
    public static EtiquetteLotInfos? Lire(string? codeBarre, ChampsEtiquette champs,
        Func<AppDbContext>? fabrique = null)
    {
        // No flag that this lookup reads means no query is run; an empty or blank code also yields
        // null rather than a failed lookup.
        if ((champs & ChampsLus) == 0 || string.IsNullOrWhiteSpace(codeBarre)) return null;
        // Un éventuel préfixe 'V' est retiré : on compare sur le code sans préfixe.
        var code = codeBarre[0] == 'V' ? codeBarre[1..] : codeBarre;
        try
        {
            // An injected factory is preferred so the caller decides which database is read; the
            // context is disposed when this method returns, including on the catch path.
            using var db = fabrique?.Invoke() ?? new AppDbContext();

            // Only the first line carrying this barcode is used; if several lines share a code,
            // which one wins is left to the database.
            var ligne = db.LigneEntrees.AsNoTracking().Where(x => x.CodeBarre == code)
                .Select(x => new { x.Id, x.ProduitId, x.Lot, x.CreatedBy, x.EntreeId, DateEntree = x.Entree!.DateEntree, TypeEntree = x.Entree!.TypeEntree })
                .FirstOrDefault();
            if (ligne == null) return null;

            // Employee, lot and receipt date come from the first query and are filled whatever
            // flags are checked; the flags only filter them later at print time.
            var infos = new EtiquetteLotInfos { EmployeId = ligne.CreatedBy, Lot = ligne.Lot, DatePiece = ligne.DateEntree };

            // The receipt document is queried only when one of its three fields is wanted; if no
            // document row matches, all three stay null together.
            if ((champs & (ChampsEtiquette.TypePiece | ChampsEtiquette.NumeroPiece | ChampsEtiquette.Fournisseur)) != 0)
            {
                var piece = db.Set<EntreeFournisseurSet>().AsNoTracking().Where(e => e.Id == ligne.EntreeId)
                    .Select(e => new { e.Numero, Nom = e.Fournisseur!.Nom }).FirstOrDefault();
                if (piece != null)
                {
                    infos.TypePiece = ligne.TypeEntree;
                    infos.NumeroPiece = piece.Numero;
                    infos.Fournisseur = piece.Nom;
                }
            }

            // Lots with stock still on hand are ranked, plus this line even at zero stock, so it
            // always has a position among them.
            if (champs.HasFlag(ChampsEtiquette.RangLot))
            {
                var lots = db.LigneEntrees.AsNoTracking()
                    .Where(x => x.ProduitId == ligne.ProduitId && (x.QteStock > 0 || x.Id == ligne.Id))
                    .Select(x => new { x.Id, x.Expiration }).ToList();
                (infos.Rang, infos.TotalLots) = Classer(ligne.Id,
                    lots.Select(x => (x.Id, x.Expiration)));
            }
            // Rank and total stay 0 when the rank flag is unchecked, which makes the text output
            // skip them.
            return infos;
        }
        catch
        {
            // Pas de connexion ou données manquantes : aucune information.
            return null;
        }
    }
}
