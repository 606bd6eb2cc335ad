using System.Text;
using Microsoft.Extensions.Logging;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Setup;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Impression du ticket de caisse d'une vente faite depuis le téléphone, sur l'imprimante ticket du poste
/// (<see cref="ApplicationSettings.ImprimanteTicket"/>) : le contenu est celui du ticket du poste
/// (<see cref="TicketCaisseService.ConstruireVenteLibreAsync"/>), rendu en texte ESC/POS et envoyé brut au spouleur
/// (<see cref="RawPrinterHelper"/>, Windows). Le résultat dit au téléphone si le ticket est sorti, et sinon pourquoi.
/// </summary>
public class TicketImpression
{
    private const int Largeur = 42;

    private readonly Func<AppDbContext> _dbFactory;
    private readonly ILogger<TicketImpression> _logger;

    public TicketImpression(Func<AppDbContext> dbFactory, ILogger<TicketImpression> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<(bool Imprime, string Message)> ImprimerVenteLibreAsync(int sortieId, CancellationToken ct)
    {
        var imprimante = SettingsService.Load()?.ImprimanteTicket;
        if (string.IsNullOrWhiteSpace(imprimante))
            return (false, "Aucune imprimante ticket n'est configurée sur le serveur de l'officine.");

        Func<DbContext> fabrique = () => _dbFactory();
        var service = new TicketCaisseService(
            new Repository<OfficineSet>(fabrique), new Repository<ClientSet>(fabrique),
            new Repository<SortieVenteChifaSet>(fabrique), new Repository<LigneSortieChifaSet>(fabrique),
            new Repository<ProduitsManquantsSet>(fabrique), new Repository<SortieVenteLibreSet>(fabrique),
            new Repository<LigneSortieLibreSet>(fabrique), new Repository<LigneServiceVenteLibreSet>(fabrique),
            new Repository<LignePreparationVenteSet>(fabrique));
        var ticket = await service.ConstruireVenteLibreAsync(sortieId);
        if (ticket is null)
            return (false, $"Vente n° {sortieId} introuvable.");

        try
        {
            if (!RawPrinterHelper.Envoyer(imprimante, EscPos(ticket), $"Ticket vente {sortieId}"))
                return (false, $"L'imprimante « {imprimante} » a refusé le ticket (introuvable ou hors ligne).");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException)
        {
            _logger.LogWarning(ex, "Impression du ticket impossible : spouleur Windows absent.");
            return (false, "Impression impossible : le spouleur d'impression Windows est absent de ce serveur.");
        }
        return (true, "Ticket imprimé.");
    }

    /// <summary>Ticket en texte ESC/POS : initialisation, en-tête centré, lignes, totaux, pied, coupe.</summary>
    internal static byte[] EscPos(TicketCaisseData t)
    {
        var sb = new StringBuilder();
        void Centre(string? s) { if (!string.IsNullOrWhiteSpace(s)) sb.Append("\u001ba\u0001").Append(s).Append('\n').Append("\u001ba\u0000"); }
        void Ligne(string gauche, string droite)
        {
            var place = Math.Max(1, Largeur - droite.Length - 1);
            if (gauche.Length > place) gauche = gauche[..place];
            sb.Append(gauche.PadRight(Math.Max(gauche.Length + 1, Largeur - droite.Length))).Append(droite).Append('\n');
        }

        sb.Append("\u001b@");
        Centre(t.NomOfficine);
        Centre(t.Adresse);
        Centre(t.TelephoneOfficine);
        Centre(t.Titre);
        Centre(t.SousTitre);
        sb.Append($"{t.Date:dd/MM/yyyy HH:mm}\n");
        foreach (var info in t.InfosClient) sb.Append(info).Append('\n');
        sb.Append(new string('-', Largeur)).Append('\n');
        foreach (var l in t.Lignes) Ligne($"{l.Qte} {l.Produit}", l.Montant ?? "");
        if (t.ProduitsManquants.Count > 0)
        {
            sb.Append(t.ProduitsManquantsTitre).Append('\n');
            foreach (var l in t.ProduitsManquants) Ligne($"{l.Qte} {l.Produit}", l.Montant ?? "");
        }
        sb.Append(new string('-', Largeur)).Append('\n');
        foreach (var total in t.Totaux) Ligne(total.Label ?? "", total.Valeur ?? "");
        foreach (var info in t.InfosPied) sb.Append(info).Append('\n');
        Centre(t.PiedDePage);
        sb.Append("\n\n\n\u001dV\u0000");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }
}
