/*
 * Rebuilds the receipt for an already recorded sale from stored rows and shows it in a modal
 * window. The public methods load the sale header, then its client and lines, through the injected
 * repositories. They map these into TicketCaisseLigne and TicketCaisseInfo entries using the
 * shared formatting helpers, and the Imprimer methods pass the resulting TicketCaisseData to
 * AfficherAsync. The pharmacy header is added by RemplirOfficineAsync, both in
 * ConstruireVenteLibreAsync and in AfficherAsync. A display error is turned into a warning
 * message, because the sale is already saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Core.Printing;

/// <summary>
/// Reconstitue un ticket de caisse a posteriori, depuis les ventes enregistrees.
/// </summary>
public class TicketCaisseService
{
    /// <summary>
    /// One repository per table read. The service keeps no other state, so nothing carries over
    /// from one ticket to the next.
    /// </summary>
    private readonly Repository<OfficineSet> _officineRepository;
    private readonly Repository<ClientSet> _clientRepository;
    private readonly Repository<SortieVenteChifaSet> _sortieChifaRepository;
    private readonly Repository<LigneSortieChifaSet> _ligneChifaRepository;
    private readonly Repository<ProduitsManquantsSet> _produitsManquantsRepository;
    private readonly Repository<SortieVenteLibreSet> _sortieLibreRepository;
    private readonly Repository<LigneSortieLibreSet> _ligneLibreRepository;
    private readonly Repository<LigneServiceVenteLibreSet> _ligneServiceRepository;
    private readonly Repository<LignePreparationVenteSet> _lignePreparationRepository;

    // Projection limitee aux champs du ticket, avec le nom du produit
    // repris depuis l'entree du lot.
    private static readonly Expression<Func<LigneSortieLibreSet, IPKable<int>>> LigneLibreProjector =
        ls => new LigneSortieLibreSet
        {
            Id = ls.Id,
            IsVrac = ls.IsVrac,
            NbrUnitesParConditionnement = ls.NbrUnitesParConditionnement,
            QteUnites = ls.QteUnites,
            PrixVrac = ls.PrixVrac,
            Qte = ls.Qte,
            PrixVente = ls.PrixVente,
            SortieId = ls.SortieId,
            Produit = ls.LigneEntreesSet.Produit.NomCommercial
        };

    // Meme projection que pour les lignes libres.
    private static readonly Expression<Func<LigneSortieChifaSet, IPKable<int>>> LigneChifaProjector =
        ls => new LigneSortieChifaSet
        {
            Id = ls.Id,
            IsVrac = ls.IsVrac,
            NbrUnitesParConditionnement = ls.NbrUnitesParConditionnement,
            QteUnites = ls.QteUnites,
            PrixVrac = ls.PrixVrac,
            Qte = ls.Qte,
            PrixVente = ls.PrixVente,
            SortieId = ls.SortieId,
            Produit = ls.LigneEntreesSet.Produit.NomCommercial
        };

    /// <summary>
    /// Keeps only the quantity, the sale link and the product's commercial name that the instance
    /// ticket prints.
    /// </summary>
    private static readonly Expression<Func<ProduitsManquantsSet, IPKable<int>>> ProduitManquantProjector =
        p => new ProduitsManquantsSet
        {
            Id = p.Id,
            Qte = p.Qte,
            SortieVenteId = p.SortieVenteId,
            NomCommercial = p.Produit.NomCommercial
        };

    public TicketCaisseService(
        Repository<OfficineSet> officineRepository,
        Repository<ClientSet> clientRepository,
        Repository<SortieVenteChifaSet> sortieChifaRepository,
        Repository<LigneSortieChifaSet> ligneChifaRepository,
        Repository<ProduitsManquantsSet> produitsManquantsRepository,
        Repository<SortieVenteLibreSet> sortieLibreRepository,
        Repository<LigneSortieLibreSet> ligneLibreRepository,
        Repository<LigneServiceVenteLibreSet> ligneServiceRepository,
        Repository<LignePreparationVenteSet> lignePreparationRepository)
    {
        // Stored as given: a missing repository only fails when a ticket first uses it.
        _officineRepository = officineRepository;
        _clientRepository = clientRepository;
        _sortieChifaRepository = sortieChifaRepository;
        _ligneChifaRepository = ligneChifaRepository;
        _produitsManquantsRepository = produitsManquantsRepository;
        _sortieLibreRepository = sortieLibreRepository;
        _ligneLibreRepository = ligneLibreRepository;
        _ligneServiceRepository = ligneServiceRepository;
        _lignePreparationRepository = lignePreparationRepository;
    }

    /// <summary>
    /// Affiche le ticket de caisse d'une vente libre.
    /// </summary>
    public async Task ImprimerVenteLibreAsync(int sortieId)
    {
        // A null result means the sale id does not exist, and nothing is shown, not even a
        // message.
        var data = await ConstruireVenteLibreAsync(sortieId);
        if (data is null) return;

        await AfficherAsync(data);
    }

    /// <summary>
    /// Reconstitue le ticket d'une vente libre sans l'afficher.
    /// </summary>
    public async Task<TicketCaisseData?> ConstruireVenteLibreAsync(int sortieId)
    {
        var sortie = await _sortieLibreRepository.GetFirstOrDefaultAsync(s => s.Id == sortieId);
        if (sortie is null) return null;

        var client = await ChargerClientAsync(sortie.ClientSetId);
        // The projection builds partial LigneSortieLibreSet objects typed as IPKable<int>. OfType
        // casts them back to the concrete type so that Produit and the quantity fields can be
        // read.
        var lignes = (await _ligneLibreRepository.GetOffsetPaginatedIPKablesAsync(
            LigneLibreProjector, ls => ls.SortieId == sortieId, "", 0))
            .OfType<LigneSortieLibreSet>()
            .ToList();
        // A null result becomes an empty list, so the Select below never runs on null.
        var services = await _ligneServiceRepository.GetAllAsync(l => l.SortieVenteLibreSetId == sortieId)
            ?? [];
        // Preparations incluses dans la vente : elles figurent sur le ticket
        // au meme titre que produits et services.
        var preparations = (await _lignePreparationRepository.GetOffsetPaginatedResultsAsync(
            l => l.SortieVenteLibreSetId == sortieId, "", 0, 1, ["Preparation"]))?.ToList()
            ?? [];

        var data = new TicketCaisseData
        {
            Titre = $"TICKET DE CAISSE N° {sortie.Id}",
            Date = DateLocale(sortie.Date)
        };

        if (client is not null)
        {
            data.InfosClient.Add(($"Nom : {client.Nom} {client.Prenom}").Trim());
            if (!string.IsNullOrWhiteSpace(client.Telephone))
                data.InfosClient.Add($"Tél : {client.Telephone}");
        }

        // The ticket shows product lines first, then services, then preparations, in the order
        // they are added here.
        data.Lignes.AddRange(lignes.Select(l => new TicketCaisseLigne
        {
            Qte = FormatQte(l),
            Produit = l.Produit,
            Montant = FormatMontant(l.TotalVente)
        }));

        data.Lignes.AddRange(services.Select(s => new TicketCaisseLigne
        {
            Qte = $"{s.Quantite} ×",
            Produit = s.Nom,
            Montant = FormatMontant(s.Total)
        }));

        // Each preparation is printed as one unit. When Preparation is null, Trim removes the
        // trailing space and the label is just "Préparation".
        data.Lignes.AddRange(preparations.Select(p => new TicketCaisseLigne
        {
            Qte = "1 ×",
            Produit = $"Préparation {p.Preparation?.CodeBarre}".Trim(),
            Montant = FormatMontant(p.Montant)
        }));

        // Sub-total and discount lines appear only with a discount. For example, TotalNet 900 and
        // TotalRemise 100 give "Sous-total 1000.00", "Remise -100.00", then "TOTAL 900.00".
        if (sortie.TotalRemise > 0)
        {
            data.Totaux.Add(new TicketCaisseInfo { Label = "Sous-total", Valeur = FormatMontant(sortie.TotalNet + sortie.TotalRemise) });
            data.Totaux.Add(new TicketCaisseInfo { Label = "Remise", Valeur = "-" + FormatMontant(sortie.TotalRemise) });
        }

        data.Totaux.Add(new TicketCaisseInfo { Label = "TOTAL", Valeur = FormatMontant(sortie.TotalNet), IsBold = true });

        if (sortie.MontantTPE > 0)
        {
            data.Totaux.Add(new TicketCaisseInfo { Label = "Carte (TPE)", Valeur = FormatMontant(sortie.MontantTPE) });

            // The cash part is what was paid beyond the card. For example, Versement 1000 and
            // MontantTPE 600 give "Espèces 400.00". With Versement 600 the difference is 0 and no
            // cash line is added.
            var versementEspeces = sortie.Versement - sortie.MontantTPE;
            if (versementEspeces > 0)
                data.Totaux.Add(new TicketCaisseInfo { Label = "Espèces", Valeur = FormatMontant(versementEspeces) });
        }

        // Credit is shown only for a known client. For example, TotalNet 900 and Versement 500 add
        // "Versé 500.00" and "Reste (crédit) 400.00".
        if (client is not null && sortie.Versement < sortie.TotalNet)
        {
            data.Totaux.Add(new TicketCaisseInfo { Label = "Versé", Valeur = FormatMontant(sortie.Versement) });
            data.Totaux.Add(new TicketCaisseInfo { Label = "Reste (crédit)", Valeur = FormatMontant(sortie.TotalNet - sortie.Versement) });
        }

        // Client anonyme avec versement negatif : remboursement en especes.
        if (client is null && sortie.Versement < 0)
            data.Totaux.Add(new TicketCaisseInfo
            {
                Label = "Remboursement espèces",
                Valeur = FormatMontant(Math.Abs(sortie.Versement)),
                IsBold = true
            });

        // Set before the header is filled. Everything shown in the window comes from this single
        // TicketCaisseData object.
        data.PiedDePage = "Merci de votre visite.";

        // Filled here because callers of ConstruireVenteLibreAsync may use the data without going
        // through AfficherAsync.
        await RemplirOfficineAsync(data);
        return data;
    }

    /// <summary>
    /// Prints the receipt of a Chifa sale. An unknown id returns silently, as for free sales.
    /// </summary>
    public async Task ImprimerVenteChifaAsync(int sortieId)
    {
        var sortie = await _sortieChifaRepository.GetFirstOrDefaultAsync(s => s.Id == sortieId);
        if (sortie is null) return;

        var client = await ChargerClientAsync(sortie.ClientSetId);
        var lignes = await ChargerLignesChifaAsync(sortieId);

        // SousTitre stays null when there is no invoice number.
        var data = new TicketCaisseData
        {
            Titre = $"VENTE CHIFA N° {sortie.Id}",
            SousTitre = string.IsNullOrWhiteSpace(sortie.NumeroFacture) ? null : $"Facture N° {sortie.NumeroFacture}",
            Date = DateLocale(sortie.Date),
            ClientTitre = "BÉNÉFICIAIRE",
            InfosClient = InfosBeneficiaire(client)
        };

        data.Lignes.AddRange(lignes.Select(l => new TicketCaisseLigne
        {
            Qte = FormatQte(l),
            Produit = l.Produit,
            Montant = FormatMontant(l.TotalVente)
        }));

        // The client's share is the total minus the insurer's share. For example, TotalSortie 1200
        // and TotalTrAssure 960 give "Part client 240.00". The discount line does not enter this
        // subtraction.
        data.Totaux.Add(new TicketCaisseInfo { Label = "Total", Valeur = FormatMontant(sortie.TotalSortie) });

        if (sortie.TotalRemise > 0)
            data.Totaux.Add(new TicketCaisseInfo { Label = "Remise", Valeur = "-" + FormatMontant(sortie.TotalRemise) });

        data.Totaux.Add(new TicketCaisseInfo { Label = "Part assurance", Valeur = FormatMontant(sortie.TotalTrAssure) });
        data.Totaux.Add(new TicketCaisseInfo { Label = "Part client", Valeur = FormatMontant(sortie.TotalSortie - sortie.TotalTrAssure), IsBold = true });

        data.PiedDePage = "Merci de votre visite.";

        await AfficherAsync(data);
    }

    /// <summary>
    /// Ticket d'instance d'une vente Chifa : motifs de l'instance, produits
    /// servis, produits manquants et dates de suivi.
    /// </summary>
    public async Task ImprimerInstanceAsync(int sortieId)
    {
        // Same loading as the Chifa receipt, but the result is a follow-up slip that lists reasons
        // and missing products.
        var sortie = await _sortieChifaRepository.GetFirstOrDefaultAsync(s => s.Id == sortieId);
        if (sortie is null) return;

        var lignes = await ChargerLignesChifaAsync(sortieId);
        var client = await ChargerClientAsync(sortie.ClientSetId);

        var data = new TicketCaisseData
        {
            Titre = $"TICKET INSTANCE N° {sortie.Id}",
            Date = DateLocale(sortie.Date),
            ClientTitre = "BÉNÉFICIAIRE",
            InfosClient = InfosBeneficiaire(client),
            MotifsTitre = "MOTIFS DE L'INSTANCE",
            LignesTitre = "PRODUITS SERVIS"
        };

        // The reasons always appear in this fixed order. Free-text reasons come last, trimmed.
        if (sortie.IsDepannage) data.Motifs.Add("Dépannage");
        if (sortie.IsManqueCachetMedecin) data.Motifs.Add("Manque cachet médecin");
        if (sortie.IsManqueCachetHopital) data.Motifs.Add("Manque cachet hôpital");
        if (sortie.HasRature) data.Motifs.Add("Rature dans l'ordonnance");
        if (sortie.IsControleMedical) data.Motifs.Add("Contrôle médical");
        if (!string.IsNullOrWhiteSpace(sortie.MotifsInstance))
            data.Motifs.Add(sortie.MotifsInstance.Trim());

        // No Montant is set: the instance ticket lists only what was served, not prices.
        data.Lignes.AddRange(lignes.Select(l => new TicketCaisseLigne
        {
            Qte = FormatQte(l),
            Produit = l.Produit
        }));

        // Missing products are read with their own projection and are matched through
        // SortieVenteId rather than SortieId.
        var manquants = (await _produitsManquantsRepository.GetOffsetPaginatedIPKablesAsync(
            ProduitManquantProjector, p => p.SortieVenteId == sortieId, "", 0))
            .OfType<ProduitsManquantsSet>();

        data.ProduitsManquants.AddRange(manquants.Select(p => new TicketCaisseLigne
        {
            Qte = $"{p.Qte} ×",
            Produit = p.NomCommercial
        }));

        // Date de passage prevue et date d'echeance, en pied de ticket.
        if (sortie.DatePrevueSignature is { } datePrevue)
            data.InfosPied.Add($"Passage prévu : {DateLocale(datePrevue):dd/MM/yyyy}");
        // Each date is printed only when it is set, after local conversion, as day/month/year.
        if (sortie.DateEcheance is { } echeance)
            data.InfosPied.Add($"Échéance : {DateLocale(echeance):dd/MM/yyyy}");

        await AfficherAsync(data);
    }

    /// <summary>
    /// Shared by the Chifa receipt and the instance ticket, so both list the same projected lines.
    /// </summary>
    private async Task<List<LigneSortieChifaSet>> ChargerLignesChifaAsync(int sortieId)
    {
        return (await _ligneChifaRepository.GetOffsetPaginatedIPKablesAsync(
            LigneChifaProjector, ls => ls.SortieId == sortieId, "", 0))
            .OfType<LigneSortieChifaSet>()
            .ToList();
    }

    /// <summary>
    /// A null or non-positive id gives a completed null task without querying. For example, 0 or
    /// null both mean no client block.
    /// </summary>
    private Task<ClientSet?> ChargerClientAsync(int? clientSetId)
        => clientSetId is > 0
            ? _clientRepository.GetFirstOrDefaultAsync(c => c.Id == clientSetId)!
            : Task.FromResult<ClientSet?>(null);

    /// <summary>
    /// A null client gives an empty list. The NSS line comes first and carries the rank in brackets
    /// only when a rank is present.
    /// </summary>
    private static List<string> InfosBeneficiaire(ClientSet? client)
    {
        var infos = new List<string>();
        if (client is null) return infos;

        if (!string.IsNullOrWhiteSpace(client.NSS))
            infos.Add(string.IsNullOrWhiteSpace(client.Rang)
                ? $"NSS : {client.NSS}"
                : $"NSS : {client.NSS} [{client.Rang}]");

        // Trim drops the trailing space when Prenom is empty.
        infos.Add(($"Nom : {client.Nom} {client.Prenom}").Trim());

        if (!string.IsNullOrWhiteSpace(client.Telephone))
            infos.Add($"Tél : {client.Telephone}");

        return infos;
    }

    private static string FormatQte(LigneSortieSet l)
    {
        // A null or empty unit becomes "" so the quantity is printed alone.
        var unite = string.IsNullOrEmpty(l.UniteAffichee) ? "" : l.UniteAffichee;
        // "0.##" keeps at most two decimals and drops trailing zeros. For example, 2 gives "2 ×"
        // and 1.257 gives "1.26 ×". The decimal separator follows the current culture.
        return $"{l.QteAffichee:0.##}{unite} ×";
    }

    /// <summary>
    /// Always two decimals. For example, 1234.5 gives "1234.50" with the current culture's
    /// separator.
    /// </summary>
    private static string FormatMontant(decimal montant) => $"{montant:0.00}";

    /// <summary>
    /// Une date non renseignee donne la date du jour ; une date UTC est
    /// convertie en heure locale.
    /// </summary>
    private static DateTime DateLocale(DateTime date)
    {
        // An unset date (DateTime.MinValue) prints as the current time instead.
        if (date == default) return DateTime.Now;
        return date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
    }

    private async Task RemplirOfficineAsync(TicketCaisseData data)
    {
        // The predicate accepts any row, so the header uses whichever record comes first.
        var officine = await _officineRepository.GetFirstOrDefaultAsync(_ => true);
        // Without a record, the name falls back to "Pharmacie" and the address and phone stay
        // null.
        data.NomOfficine = officine?.NomOfficine ?? "Pharmacie";
        data.Adresse = officine?.Adresse;
        data.TelephoneOfficine = officine?.Telephone;
    }

    private async Task AfficherAsync(TicketCaisseData data)
    {
        await RemplirOfficineAsync(data);

        try
        {
            // Invoke runs on the UI thread and waits. ShowDialog blocks until the window closes,
            // so the returned task completes only after that.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new TicketCaisseWindow(data);
                window.ShowDialog();
            });
        }
        catch (Exception)
        {
            // La vente est deja enregistree : un echec d'affichage ou
            // d'impression est seulement signale a l'utilisateur.
            Application.Current?.Dispatcher.Invoke(() => MessageBox.Show(
                "Le ticket n'a pas pu être affiché/imprimé sur ce poste (composant d'impression en erreur). " +
                "La vente est bien enregistrée — vous pouvez réimprimer le ticket depuis le journal.",
                "Impression indisponible",
                MessageBoxButton.OK,
                MessageBoxImage.Warning));
        }
    }
}
