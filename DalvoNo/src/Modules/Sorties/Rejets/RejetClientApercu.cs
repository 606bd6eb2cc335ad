/*
 * Immutable summary of a rejection. Libelle reads "Rejet total", or "Rejet partiel · 3 ligne(s)"
 * when three lines are rejected. DateLibelle formats Date as day, month and year.
 */
namespace DalvoNo.Modules.Sorties.Rejets;

/// <summary>
/// Un rejet client.
/// </summary>
public sealed class RejetClientApercu
{
    public int SortieId { get; init; }
    public string NumeroFacture { get; init; }
    public DateTime Date { get; init; }
    public string Beneficiaire { get; init; }
    public bool RejetTotal { get; init; }
    public int NbLignesRejetees { get; init; }
    public decimal MontantRejete { get; init; }
    public string Motif { get; init; }
    public string Libelle => RejetTotal ? "Rejet total" : $"Rejet partiel · {NbLignesRejetees} ligne(s)";
    public string DateLibelle => Date.ToString("dd/MM/yyyy");
}
