/*
 * Handles the agent method "instance.creer", which turns a mobile cart into a CHIFA instance. The
 * request is decoded, the employee's permission is checked, and creation runs once per operation
 * id through the idempotence service. Creation first looks for an instance already saved under the
 * normalized operation key. It then requires an open cash session, loads the beneficiary's rate,
 * and rebuilds every line from the lot reread in the main depot plus CNAS data. Any rejected line
 * stops the save; otherwise the line and header formulas are applied and one instance is saved,
 * after which register photos and unawaited notifications follow.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Modules.CHIFA;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Sorties.LignesSorties.LignesSortiesChifa;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Infrastructure.Media;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Crée une instance CHIFA depuis le mobile, sans aucun encaissement.
/// </summary>
/// <remarks>
/// Les montants sont <b>recalculés ici</b> avec les formules du module CHIFA : rien n'est repris de ce
/// que calcule le mobile.
/// </remarks>
public class InstanceCreerHandler : IAgentHandler
{
    /// <summary>
    /// Every method opens its own context from this factory and disposes it before returning, so no
    /// context is shared between steps.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;
    /// <summary>
    /// Used here only to build the CNAS drug repository that supplies default dosage forms.
    /// </summary>
    private readonly ChifaDbFactory _chifaDbFactory;
    private readonly Idempotence _idempotence;
    private readonly DalvoNo.Modules.Core.Notifications.NotificationsOfficineService _notifications;
    private readonly ILogger<InstanceCreerHandler> _logger;

    public InstanceCreerHandler(Func<AppDbContext> dbFactory, ChifaDbFactory chifaDbFactory,
        Idempotence idempotence,
        DalvoNo.Modules.Core.Notifications.NotificationsOfficineService notifications,
        ILogger<InstanceCreerHandler> logger)
    {
        _dbFactory = dbFactory;
        _chifaDbFactory = chifaDbFactory;
        _idempotence = idempotence;
        _notifications = notifications;
        _logger = logger;
    }

    /// <summary>
    /// Also passed to the idempotence service as the method name of the recorded operation.
    /// </summary>
    public string Methode => "instance.creer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A payload that deserializes to JSON null reaches the ArgumentException; a missing
        // payload becomes an empty string, which the deserializer itself rejects with its own
        // exception.
        var demande = JsonSerializer.Deserialize<InstanceCreerRequest>(requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour instance.creer.");
        // An empty cart is refused before the permission check and any database access.
        if (demande.Lignes.Count == 0) throw new ArgumentException("Aucun produit à mettre en instance.");

        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Instances", "Create", ct, false);
        // The callback receives the normalized key, so the business-level lookup and the stored
        // OperationId use the same form of the id.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode,
            requete.EmployeId is { } employe ? (int)employe : null,
            () => CreerAsync(demande, CleOperationVente.Normaliser(requete.OperationId), requete.EmployeId, ct), ct);
    }

    private async Task<InstanceCreeeDto?> CreerAsync(InstanceCreerRequest demande, string? cle, long? employeId, CancellationToken ct)
    {
        // Disposed when CreerAsync returns, so the employee context covers every write below,
        // including the register photos.
        using var ambiance = AmbianceEmploye.Definir(employeId is { } e ? (int)e : null);

        // Idempotence de la création métier : un rejeu retrouve, par sa clé d'opération, l'instance déjà écrite.
        var dejaCreee = await LireInstanceDejaCreeeAsync(cle, ct);
        // A replay returns the stored totals without redoing any check or recalculation.
        if (dejaCreee is not null) return dejaCreee;

        // Runs after the replay lookup, so resending an operation whose session has since closed
        // still returns the saved instance instead of an error.
        await ExigerSessionOuverteAsync(demande.SessionSetId, ct);

        // Le taux de remboursement du bénéficiaire, lu sur sa fiche client : la part de chaque ligne en découle.
        var beneficiaire = await LireBeneficiaireAsync(demande.ClientId, ct);

        // The beneficiary's rate is copied onto every reimbursed line; non-reimbursed lines get
        // rate 0.
        var (lignes, rejetees, psychotropes) = await ConstruireLignesAsync(demande.Lignes, beneficiaire.Taux, ct);
        // One rejected line aborts the whole instance: nothing is saved, the id is null and both
        // amounts are 0, and the caller gets every rejection in one reply.
        if (rejetees.Count > 0)
            return new InstanceCreeeDto(false, null, 0m, 0m, rejetees, null);

        // Whitespace-only reasons are stored as null; other reasons are trimmed.
        var instance = new SortieVenteChifaSet
        {
            Date = DateTime.Now,
            SessionSetId = demande.SessionSetId,
            ClientSetId = demande.ClientId,
            IsInstance = true,
            NumeroFacture = "",
            Versement = 0m,                     // jamais d'encaissement sur une instance
            MontantTPE = 0m,
            MotifsInstance = string.IsNullOrWhiteSpace(demande.MotifsInstance) ? null : demande.MotifsInstance.Trim(),
            DatePrevueSignature = demande.DatePrevueSignature,
            DateEcheance = demande.DateEcheance,
            IsDepannage = demande.EstDepannage,
            IsManqueCachetMedecin = demande.ManqueCachetMedecin,
            IsManqueCachetHopital = demande.ManqueCachetHopital,
            HasRature = demande.ARature,
        };
        // Attaching the lines to the instance lets the single AddAsync below insert header and
        // lines together.
        foreach (var l in lignes) instance.LigneSortieSets.Add(l);

        // Les agrégats de tête sont recalculés depuis les lignes.
        instance.TotalSortie = lignes.Sum(l => l.TotalVente);
        // TotalMajoration was set on each line by Calculer, so the margin depends on that call
        // having run.
        instance.TotalMarge = lignes.Sum(l => l.TotalMajoration);
        instance.RecalculerAggregatsLignes(lignes);
        // Runs last, after the sums and line aggregates are set on the instance it reads.
        AppliquerEntete(instance);
        // Stored so a later replay finds this instance through LireInstanceDejaCreeeAsync.
        instance.OperationId = cle;

        // Un envoi concurrent peut avoir écrit la même clé entre la lecture ci-dessus et l'écriture :
        // le doublon renvoie alors l'instance déjà créée.
        using (var db = _dbFactory())
        {
            await db.AddAsync(instance, ct);
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex) when (CleOperationVente.EstDoublon(ex))
            {
                _logger.LogWarning(ex, "Instance {OperationId} déjà créée par un envoi concurrent.", cle);
                // The key exists but no instance carries it, meaning the operation wrote another
                // kind of record, so the call fails rather than reporting a false success.
                return await LireInstanceDejaCreeeAsync(cle, ct)
                       ?? throw new InvalidOperationException("Cette opération a déjà écrit autre chose qu'une instance.", ex);
            }
        }

        // Only when at least one saved line comes from a psychotropic lot; the instance now has
        // its database Id, which the photo step uses.
        if (psychotropes)
            await EnregistrerOrdonnancierAsync(instance, demande.Photos, ct);

        // Les notifications ne sont pas attendues : elles ne doivent pas faire échouer la création.
        NotifierRegles.PourVenteAsync(_notifications, instance, lignes.Cast<LigneSortieSet>().ToList());

        // Un taux inconnu laisse la part caisse à zéro : le poste en est averti.
        var avertissement = beneficiaire.Taux <= 0m
            ? "Le taux de remboursement du bénéficiaire est inconnu : la part caisse est à zéro — complétez sa carte au poste avant la signature."
            : null;

        // Returns the net total and the summed caisse part as computed in memory before the save.
        return new InstanceCreeeDto(true, instance.Id, instance.TotalNet, instance.SommePartCaisseLignes,
            Array.Empty<LigneRejeteeDto>(), avertissement);
    }

    /// <summary>
    /// With no key there is nothing to look up, so every call without an operation id creates a new
    /// instance. A replay carries no warning, even when the rate was unknown.
    /// </summary>
    private async Task<InstanceCreeeDto?> LireInstanceDejaCreeeAsync(string? cle, CancellationToken ct)
    {
        if (cle == null) return null;

        using var db = _dbFactory();
        var existante = await db.Set<SortieVenteChifaSet>().AsNoTracking()
            .Where(s => s.OperationId == cle)
            .Select(s => new { s.Id, s.TotalNet, s.SommePartCaisseLignes })
            .FirstOrDefaultAsync(ct);
        return existante == null
            ? null
            : new InstanceCreeeDto(true, existante.Id, existante.TotalNet, existante.SommePartCaisseLignes,
                Array.Empty<LigneRejeteeDto>(), null);
    }

    // Formules des lignes de sortie et des lignes CHIFA.
    private static readonly LigneSortieUpdater FormulesLigne = new();
    /// <summary>
    /// Static, so all handler instances share these updaters and the formula dictionaries they
    /// fill.
    /// </summary>
    private static readonly LigneSortieChifaUpdater FormulesChifa = new();
    // Formules des totaux de l'entête de l'instance.
    private static readonly SortieVenteChifaSetUpdater FormulesEntete = new();

    /// <summary>Calcule les colonnes formule d'une ligne CHIFA : quantités remboursées, totaux, montants
    /// remboursés et majorations.</summary>
    private static void Calculer(LigneSortieChifaSet l)
    {
        // Reimbursed lines reimburse their full quantity, others none; for Qte 3 and IsRembourse
        // true both fields are 3, otherwise both are 0.
        l.QteRembourseeOriginale = l.IsRembourse ? l.Qte : 0m;
        l.QteRemboursee = l.IsRembourse ? l.Qte : 0m;
        // Dictionnaire des formules résolu une fois par ligne.
        var fn = PropertyUpdaterChifa;
        // Each result is stored on the line before the next formula runs, so a later formula
        // reading an earlier column sees the fresh value.
        l.TotalVente = fn[nameof(LigneSortieChifaSet.TotalVente)](l);
        l.QteNonRembourse = fn[nameof(LigneSortieChifaSet.QteNonRembourse)](l);
        l.TotalNonRembourse = fn[nameof(LigneSortieChifaSet.TotalNonRembourse)](l);
        l.BaseRemboursement = fn[nameof(LigneSortieChifaSet.BaseRemboursement)](l);
        l.MontantPS = fn[nameof(LigneSortieChifaSet.MontantPS)](l);
        l.MtAssure = fn[nameof(LigneSortieChifaSet.MtAssure)](l);
        l.MajLocal = fn[nameof(LigneSortieChifaSet.MajLocal)](l);
        l.MajSub = fn[nameof(LigneSortieChifaSet.MajSub)](l);
        l.MajInfTR = fn[nameof(LigneSortieChifaSet.MajInfTR)](l);
        // Taken from the base LigneSortieSet dictionary, which the line is passed to as its base
        // type.
        l.TotalMajoration = DalvoNo.Modules.Core.DependenciesUpdater.PropertyUpdater<LigneSortieSet>.Functions[nameof(LigneSortieSet.TotalMajoration)](l);
    }

    /// <summary>Les formules d'une ligne CHIFA, une fois leur updater initialisé.</summary>
    private static Dictionary<string, Func<LigneSortieChifaSet, decimal>> PropertyUpdaterChifa
    {
        get
        {
            _ = FormulesChifa; // force l'initialisation des formules
            // The dictionary is keyed by property name; a name without a registered formula throws
            // KeyNotFoundException.
            return DalvoNo.Modules.Core.DependenciesUpdater.PropertyUpdater<LigneSortieChifaSet>.Functions;
        }
    }

    /// <summary>Calcule les totaux de l'entête : MontantPotentielType2, MontantMajorationFacture,
    /// TotalGlobalPharmacien et TotalNet.</summary>
    private static void AppliquerEntete(SortieVenteChifaSet s)
    {
        _ = FormulesEntete; // force l'initialisation des formules
        // Same lookup as for the lines; each header total is written before the next formula is
        // evaluated.
        var fn = DalvoNo.Modules.Core.DependenciesUpdater.PropertyUpdater<SortieVenteChifaSet>.Functions;
        s.MontantPotentielType2 = fn[nameof(SortieVenteChifaSet.MontantPotentielType2)](s);
        s.MontantMajorationFacture = fn[nameof(SortieVenteChifaSet.MontantMajorationFacture)](s);
        s.TotalGlobalPharmacien = fn[nameof(SortieVenteChifaSet.TotalGlobalPharmacien)](s);
        s.TotalNet = fn[nameof(SortieVenteChifaSet.TotalNet)](s);
    }

    /// <summary>
    /// Returns null when the entry line is missing or has no barcode. It then lists the depot's
    /// stock rows for that barcode and keeps the one with the same id, or null if none matches.
    /// </summary>
    private async Task<LigneStockDto?> LireLotAsync(int ligneEntreeId, int depotId, CancellationToken ct)
    {
        // Contexte dédié, libéré à la fin de la lecture.
        using var db = _dbFactory();
        var codeBarre = await db.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.Id == ligneEntreeId)
            .Select(l => l.CodeBarre)
            .FirstOrDefaultAsync(ct);
        if (string.IsNullOrEmpty(codeBarre)) return null;
        var lignes = await new StockRepository(_dbFactory).GetLigneEntreeDtoByCodeBarreAsync(codeBarre, depotId);
        return lignes.FirstOrDefault(l => l.Id == ligneEntreeId);
    }

    /// <summary>
    /// A nonexistent session id fails the same way as a closed one, since both leave no matching
    /// open row.
    /// </summary>
    private async Task ExigerSessionOuverteAsync(int sessionId, CancellationToken ct)
    {
        using var db = _dbFactory();
        var ouverte = await db.Set<SessionSet>().AsNoTracking()
            .AnyAsync(s => s.Id == sessionId && s.DateCloture == null, ct);
        if (!ouverte)
            throw new ErreurMetierException("caisse_cloturee",
                "Cette caisse a été clôturée — l'instance n'a pas été créée.");
    }

    /// <summary>Enregistre les photos de l'ordonnancier de l'instance. Une erreur est journalisée sans
    /// faire échouer la création.</summary>
    private async Task EnregistrerOrdonnancierAsync(SortieVenteChifaSet instance, IReadOnlyList<PhotoOrdonnancierRequest> photos, CancellationToken ct)
    {
        try
        {
            // Null photos count as none, and any type other than Pharmacien is stored as Patient.
            // Invalid base64 throws here, so no photo is saved and the error is only logged.
            var brutes = (photos ?? Array.Empty<PhotoOrdonnancierRequest>())
                .Select(p => (p.Type == TypePhotoOrdonnancierMobile.Pharmacien
                        ? TypePhotoOrdonnancier.Pharmacien : TypePhotoOrdonnancier.Patient, Convert.FromBase64String(p.JpegBase64)))
                .ToList();
            var service = new OrdonnancierService(new OrdonnancierPhotoRepository(), _dbFactory);
            // An empty list is passed as null.
            await service.DetectAndUpdateAsync(instance, brutes.Count > 0 ? brutes : null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ordonnancier : enregistrement après l'instance {Id} impossible.", instance.Id);
        }
    }

    // Bénéficiaire de l'instance : un taux inconnu vaut 0.
    private sealed record Beneficiaire(int Id, decimal Taux);

    /// <summary>
    /// A missing or inactive client and a client without NSS are refused before any line is built.
    /// </summary>
    private async Task<Beneficiaire> LireBeneficiaireAsync(int clientId, CancellationToken ct)
    {
        // Contexte dédié, projection des seuls champs utiles.
        using var db = _dbFactory();
        var c = await db.Clients.AsNoTracking()
            .Where(x => x.Id == clientId)
            .Select(x => new { x.Id, x.NSS, x.TP, x.Actif })
            .FirstOrDefaultAsync(ct);
        if (c == null || !c.Actif)
            throw new ErreurMetierException("client_introuvable", "Ce bénéficiaire n'existe plus (ou n'est plus actif).");
        if (string.IsNullOrWhiteSpace(c.NSS))
            throw new ErreurMetierException("beneficiaire_sans_nss",
                "Ce client n'a pas de NSS : il ne peut pas être bénéficiaire d'une instance CHIFA.");
        // A zero or negative TP becomes 0, which later triggers the unknown-rate warning; for
        // example TP -5 gives rate 0.
        return new Beneficiaire(c.Id, c.TP > 0m ? c.TP : 0m);
    }

    // Toutes les lignes du panier : le lot du dépôt principal, relu en base, et le médicament CNAS.
    private async Task<(List<LigneSortieChifaSet> Lignes, List<LigneRejeteeDto> Rejetees, bool Psychotropes)> ConstruireLignesAsync(
        IReadOnlyList<LignePanierRequest> panier, decimal taux, CancellationToken ct)
    {
        var lignes = new List<LigneSortieChifaSet>();
        var rejetees = new List<LigneRejeteeDto>();
        var psychotropes = false;

        // Every lot is read from the main depot only.
        var depotId = DepotsCache.PrincipalId;
        var lotsParLigneEntree = new Dictionary<int, LigneStockDto?>();
        // Each distinct entry line is read once; a cart naming entry 7 twice and entry 9 once
        // makes two reads.
        foreach (var ligneEntreeId in panier.Select(l => l.LigneEntreeId).Distinct())
            lotsParLigneEntree[ligneEntreeId] = await LireLotAsync(ligneEntreeId, depotId, ct);

        // Demand is summed per entry line across cart lines with positive quantity. Two lines of 2
        // and 3 on a lot holding 4 total 5, so both are rejected.
        var qteParLigneEntree = panier.Where(l => l.Qte > 0).GroupBy(l => l.LigneEntreeId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Qte));

        var repo = new ChifaMedicamentRepository(_chifaDbFactory.Creer);
        var posologieParCnas = new Dictionary<string, string?>();
        foreach (var l in panier)
        {
            // Rejection keeps the requested entry id with an empty name, since no lot has been
            // read for it.
            if (l.Qte <= 0 || l.EnVrac) { rejetees.Add(new(l.LigneEntreeId, "", "qte_invalide", null, null)); continue; }

            var lot = lotsParLigneEntree.GetValueOrDefault(l.LigneEntreeId);
            // A lot that is absent from the main depot is reported as insufficient stock with 0
            // available.
            if (lot == null) { rejetees.Add(new(l.LigneEntreeId, "", "stock_insuffisant", null, 0m)); continue; }
            if (lot.IsPerime) { rejetees.Add(new(lot.Id, lot.NomCommercial, "perime", null, null)); continue; }
            // The key is always present here because this line passed the Qte > 0 check that fed
            // the dictionary.
            if (qteParLigneEntree[l.LigneEntreeId] > lot.Qte)
                { rejetees.Add(new(lot.Id, lot.NomCommercial, "stock_insuffisant", null, lot.Qte)); continue; }

            if (lot.EstPsychotrope) psychotropes = true;

            // Le code CNAS de la ligne : sans code, la ligne n'est pas remboursée.
            var codeCnas = lot.CodeCNAS ?? "";
            // A null or empty CNAS code leaves the line unreimbursed, with rate, duration and
            // dosage fields at zero or null.
            var rembourse = !string.IsNullOrEmpty(codeCnas);

            // La forme par défaut du médicament CNAS, sinon « Comprimé(s) », lue une fois par code.
            string? posologie = null;
            // Unreimbursed lines keep a null form, and each CNAS code is queried at most once per
            // cart.
            if (rembourse && !posologieParCnas.TryGetValue(codeCnas, out posologie))
            {
                posologie = (await repo.GetPosologieFormeParDefautAsync(codeCnas))
                    ?? "Comprimé(s)";
                posologieParCnas[codeCnas] = posologie;
            }

            // Reimbursed lines get a default dosage of one unit, once a day, for 10 days.
            var ls = new LigneSortieChifaSet
            {
                LigneEntreesId = lot.Id,
                Lot = lot.Lot,
                Expiration = lot.Expiration,
                CodeCNAS = codeCnas,
                SaisieManuelle = l.SaisieManuelle,
                NbrUnitesParConditionnement = lot.NbrUnitesParConditionnement,
                PrixAchat = lot.PrixAchat,
                PrixVente = lot.PrixVente,
                IsRembourse = rembourse,
                Taux = rembourse ? taux : 0m,
                Duree = rembourse ? 10 : 0,
                FrequencePrise = rembourse ? "fois par jour" : null,
                NbrFrequencePrise = rembourse ? 1 : 0,
                NbrUnite = rembourse ? 1 : 0,
                Forme = posologie,
            };
            ls.Qte = l.Qte;
            // Qte, IsRembourse and prices must already be set, since Calculer derives every
            // formula column from them.
            Calculer(ls);
            lignes.Add(ls);
        }
        return (lignes, rejetees, psychotropes);
    }
}
