/*
 * Drives the order-matching screen: it reads a report and the candidate receptions from the
 * repository, then refills the three bound collections and the summary text through the
 * application dispatcher. Linking, unlinking and the bonus transfer each run through
 * ExecuterAsync, which toggles Occupe and turns exceptions into Message. Each action then reloads
 * the report so the lists reflect the change. Because every reload clears Message, each action
 * saves or rewrites its own message after calling ChargerAsync.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

/// <summary>
/// Ecran de rapprochement d'une commande : réceptions liées, bons de livraison
/// candidats et lignes rapprochées avec leurs anomalies.
/// </summary>
public class RapprochementCommandeViewModel : BindableBase
{
    /// <summary>
    /// These are set once in the constructor, so every action targets this single order; the
    /// employee id is passed only when linking.
    /// </summary>
    private readonly RapprochementRepository _repository;
    private readonly Guid _commandeId;
    private readonly int? _employeId;

    public RapprochementCommandeViewModel(
        RapprochementRepository repository, Guid commandeId, string titre, int? employeId)
    {
        _repository = repository;
        _commandeId = commandeId;
        _employeId = employeId;
        Titre = titre;
    }

    public string Titre { get; }

    /// <summary>
    /// These collections are cleared and refilled in place on each reload, so bindings keep the
    /// same instances.
    /// </summary>
    public ObservableCollection<EntreeRapprochable> ReceptionsLiees { get; } = [];
    public ObservableCollection<CandidateAffichee> Candidates { get; } = [];
    public ObservableCollection<LigneRapprochementAffichee> Lignes { get; } = [];

    /// <summary>
    /// After each reload this defaults to the first candidate, or to null when none remain, in
    /// which case LierAsync does nothing.
    /// </summary>
    private CandidateAffichee? _candidateChoisie;
    public CandidateAffichee? CandidateChoisie
    {
        get => _candidateChoisie;
        set => SetProperty(ref _candidateChoisie, value);
    }

    private string _resume = "";
    public string Resume
    {
        get => _resume;
        private set => SetProperty(ref _resume, value);
    }

    private string? _message;
    public string? Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    private bool _occupe;
    public bool Occupe
    {
        get => _occupe;
        private set => SetProperty(ref _occupe, value);
    }

    /// <summary>
    /// Vrai quand la commande porte au moins une ligne avec UG ou remise.
    /// </summary>
    private bool _aBonusNegocie;
    public bool ABonusNegocie
    {
        get => _aBonusNegocie;
        private set => SetProperty(ref _aBonusNegocie, value);
    }

    /// <summary>Libellé d'une réception dans l'écran.</summary>
    public static string Libelle(EntreeRapprochable e) =>
        $"{(string.IsNullOrWhiteSpace(e.Numero) ? $"#{e.EntreeId}" : e.Numero)} · "
        + $"{e.DateEntree:dd/MM/yyyy} · {e.TotalNet:N2} DA"
        + (e.NbAutresCommandes > 0 ? $" (liée à {e.NbAutresCommandes} autre(s) commande(s))" : "");

    /// <summary>Relit le rapport de rapprochement de la commande.</summary>
    public async Task ChargerAsync()
    {
        // Both repository reads and the bonus query run inside ExecuterAsync, so a failure in any
        // of them skips the refill below and leaves the error in Message.
        await ExecuterAsync(async () =>
        {
            RapportRapprochement? rapport = null;
            IReadOnlyList<EntreeRapprochable>? candidates = null;

            rapport = await _repository.ChargerAsync(_commandeId);
            candidates = await _repository.EntreesCandidatesAsync(_commandeId);

            // Le bonus négocié se lit à part : le rapport ne dit pas si une UG ou une
            // remise est portée par la commande.
            await using (AppDbContext db = new())
            {
                // One line of this order with a positive bonus value is enough to set the flag.
                ABonusNegocie = db.LignesCommande.Any(
                    l => l.CommandeId == _commandeId && l.ValeurBonus > 0);
            }

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ReceptionsLiees.Clear();
                foreach (EntreeRapprochable entree in rapport.EntreesLiees)
                {
                    ReceptionsLiees.Add(entree);
                }
                Candidates.Clear();
                // Candidates flagged Liee are skipped, so only unlinked receptions can be picked
                // for linking.
                foreach (EntreeRapprochable candidate in candidates.Where(c => !c.Liee))
                {
                    Candidates.Add(new CandidateAffichee(candidate));
                }
                CandidateChoisie = Candidates.FirstOrDefault();

                Lignes.Clear();
                foreach (LigneRapprochement ligne in rapport.Resultat.Lignes)
                {
                    Lignes.Add(new LigneRapprochementAffichee(ligne));
                }

                ResultatRapprochement resultat = rapport.Resultat;
                // There are three cases: with no linked reception the user is asked to pick one;
                // with zero gaps and 3 of 4 lines delivered it reads "Conforme · 3/4 lignes
                // livrées"; otherwise the gap count is followed by the ordered and invoiced
                // amounts.
                Resume = rapport.EntreesLiees.Count == 0
                    ? "Aucune réception liée : choisissez la ou les réceptions qui livrent "
                      + "cette commande."
                    : resultat.NbEcarts == 0
                        ? $"Conforme · {resultat.NbLignesLivrees}/{resultat.NbLignesCommandees} "
                          + "lignes livrées"
                        : $"{resultat.NbEcarts} écart(s) · {resultat.NbLignesLivrees}/"
                          + $"{resultat.NbLignesCommandees} lignes livrées · commandé "
                          + $"{resultat.MontantCommande:N2} DA, facturé "
                          + $"{resultat.MontantFacture:N2} DA";
            });
        });
    }

    /// <summary>Rattache le bon de livraison sélectionné, puis relit le rapport.</summary>
    public async Task LierAsync()
    {
        EntreeRapprochable? entree = CandidateChoisie?.Entree;
        // With nothing selected there is nothing to link, so no reload happens either.
        if (entree is null) return;

        await ExecuterAsync(() => _repository.LierAsync(_commandeId, entree.EntreeId, _employeId));
        // The report is reloaded even after a failed link; the error message that was just set is
        // restored after the reload.
        string? erreur = Message;
        await ChargerAsync();
        // With the null-coalescing assignment, a failure of the reload itself takes precedence
        // over the saved link error.
        Message ??= erreur;
    }

    /// <summary>Retire une réception de la commande, puis relit le rapport.</summary>
    public async Task DelierAsync(EntreeRapprochable entree)
    {
        await ExecuterAsync(() => _repository.DelierAsync(_commandeId, entree.EntreeId));
        // Message is saved and restored the same way as in LierAsync: the reload clears it, and a
        // reload error wins over the unlink error.
        string? erreur = Message;
        await ChargerAsync();
        Message ??= erreur;
    }

    /// <summary>Reporte UG et remise négociées sur les lignes reçues, puis relit le rapport.</summary>
    public async Task ReporterBonusAsync()
    {
        ResultatReportBonus? resultat = null;
        await ExecuterAsync(async () => resultat = await _repository.ReporterBonusAsync(_commandeId));
        // A null result means the repository call threw, so the error already in Message is kept
        // and no reload is done.
        if (resultat is null) return;

        await ChargerAsync();
        // Message is set after the reload because ChargerAsync clears it. For example, 3 changed
        // lines, 1 already discounted and no refusal give "UG et remises reportées sur 3 ligne(s).
        // 1 ligne(s) gardent leur propre bonus.", and any refusal reasons follow, one per line.
        Message = (resultat.LignesModifiees == 0
                ? "Rien à reporter sur les réceptions liées."
                : $"UG et remises reportées sur {resultat.LignesModifiees} ligne(s).")
            + (resultat.LignesDejaRemisees > 0
                ? $" {resultat.LignesDejaRemisees} ligne(s) gardent leur propre bonus."
                : "")
            + (resultat.Refus.Count > 0 ? System.Environment.NewLine + string.Join(
                System.Environment.NewLine, resultat.Refus) : "");
    }

    /// <summary>
    /// Exceptions are not rethrown, so callers learn of a failure only through Message or through a
    /// result left unassigned.
    /// </summary>
    private async Task ExecuterAsync(Func<Task> action)
    {
        Occupe = true;
        Message = null;
        try
        {
            await action();
        }
        catch (RapprochementException ex)
        {
            // A RapprochementException carries a user-facing text that is shown as is; any other
            // exception gets a generic prefix.
            Message = ex.Message;
        }
        catch (Exception ex)
        {
            Message = "Opération impossible : " + ex.Message;
        }
        finally
        {
            // Resetting in finally clears the busy flag even when the action fails.
            Occupe = false;
        }
    }
}
