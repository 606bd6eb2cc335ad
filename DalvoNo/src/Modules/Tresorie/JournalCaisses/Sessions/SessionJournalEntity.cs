using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

/// <summary>
/// This is one row of the session journal. Totals and flags are derived from these raw values.
/// </summary>
public class SessionJournalEntity : IPKable, IPKable<int>
{
    public int Id { get; set; }

    // ─── Propriétés brutes ────────────────────────────────────────────────

    public int PosteSetId { get; set; }
    public string? Poste { get; set; }
    public string? Employe { get; set; }

    public DateTime DateOuverture { get; set; }
    /// <summary>
    /// This is null while the session is open, and IsOuverte depends on that.
    /// </summary>
    public DateTime? DateCloture { get; set; }

    /// <summary>Durée de la session.</summary>
    public string? Duration { get; set; }

    /// <summary>Fond de caisse saisi à l'ouverture.</summary>
    public decimal FondCaisse { get; set; }

    /// <summary>Montant théorique attendu en caisse.</summary>
    public decimal MontantTheorique { get; set; }

    /// <summary>Montant compté physiquement à la clôture.</summary>
    public decimal MontantCloture { get; set; }

    /// <summary>Écart entre le montant compté et le montant théorique.</summary>
    public decimal MontantDifference { get; set; }

    public string? Observations { get; set; }

    /// <summary>Total des entrées de la session.</summary>
    public decimal TotalEntrees { get; set; }

    /// <summary>Total des sorties de la session.</summary>
    public decimal TotalSorties { get; set; }

    /// <summary>Total des entrées avec TPE.</summary>
    public decimal TotalTpe { get; set; }

    /// <summary>Total net de la session = TotalEntrees − TotalSorties.</summary>
    public decimal TotalNet => TotalEntrees - TotalSorties;

    /// <summary>Indique si la session a des entrées TPE.</summary>
    public bool HasTpe => TotalTpe != 0m;

    /// <summary>Indique si la session peut être ré-ouverte.</summary>
    public bool IsReouvrable { get; set; }
    /// <summary>
    /// The session is open exactly when it has no closing date.
    /// </summary>
    public bool IsOuverte => !DateCloture.HasValue;
    /// <summary>
    /// Only an exact zero is balanced. A difference of 0.01 is not.
    /// </summary>
    public bool IsEquilibre => MontantDifference == 0m;
    /// <summary>
    /// A zero net counts as positive: 120 in and 120 out gives true.
    /// </summary>
    public bool IsNetPositif => TotalNet >= 0m;
    /// <summary>
    /// Whitespace-only observations still count as present.
    /// </summary>
    public bool HasObservations => !string.IsNullOrEmpty(Observations);
    public OperationsCaisseViewModel OperationsCaisseViewModel { get; set; }
}
