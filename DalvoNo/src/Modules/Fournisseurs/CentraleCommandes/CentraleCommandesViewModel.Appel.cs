/*
 * Handles the wholesaler chosen for the order, the labels and checks behind the validation button,
 * the coverage horizon, and the per-wholesaler franco thresholds shown next to each order. Each
 * line is routed by CibleDe to its manual target or to the chosen wholesaler. GrossistesDuBon and
 * MontantsParGrossiste build on that routing, and the franco, debt and badge properties are
 * computed from their results. State shared across these members includes _selectedFournisseurId,
 * the _francos dictionary, the FrancosBons collection and the _comptes cache. Database loads run
 * without being awaited, and their results are applied on the UI thread through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Prism.Commands;
using Prism.Regions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel
{
    /// <summary>
    /// Shows a cheaper offer from another wholesaler. It skips the supplier passed as enLigne,
    /// offers with a zero tariff and suppliers out of stock for this line. It prices each remaining
    /// offer with NetAvecOffres and keeps the lowest positive net. For example, with PrixAchat 120
    /// and nets of 110 and 115, the line shows 110 formatted N2 followed by the supplier's name.
    /// </summary>
    private void MettreAJourMieuxAilleurs(LigneCommandeSet l, Guid enLigne)
    {
        l.MeilleurAilleurs = null;
        if (!_conditionsTous.TryGetValue(l.ProduitId, out var b)) return;
        var ci = CultureInfo.CurrentCulture;
        // A quantity of zero is priced as one unit so that NetAvecOffres always receives a
        // positive quantity.
        var q = Math.Max(1m, l.QteCommandee);
        // When no offer survives the filters, FirstOrDefault yields a default tuple whose net is
        // 0, so the check below leaves MeilleurAilleurs null.
        var (nom, net) = b.Where(o => o.fid != enLigne && o.cond.Tarif > 0
                                      && !l.FournisseursEnRupture.Contains(o.fid))
            .Select(o => (o.nom,
                          net: NetAvecOffres(o.cond,
                              _promosTous.GetValueOrDefault(l.ProduitId), o.fid, q)))
            .Where(o => o.net > 0)
            .OrderBy(o => o.net)
            .FirstOrDefault();
        if (net > 0 && (l.PrixAchat <= 0 || net < l.PrixAchat))
            l.MeilleurAilleurs = net.ToString("N2", ci) + " chez " + nom;
    }

    /// Solde ouvert chez le grossiste appelé avec des factures échues.
    public bool EcheanceDepassee => _appelSolde > 0 && _appelFacturesEchues;

    public IEnumerable<ForeignKeyEntity<Guid>> Fournisseurs
    {
        get
        {
            // Loads the list on first read, so bindings never see it before it has been filled.
            _fournisseursLoader.EnsureLoaded();
            return _fournisseursFiltre;
        }
    }

    public Guid? SelectedFournisseurId
    {
        get => _selectedFournisseurId;
        set
        {
            // SetProperty returns false when the value is unchanged, so none of the refreshes or
            // loads below run twice for the same choice.
            if (!SetProperty(ref _selectedFournisseurId, value)) return;
            EntrerModeAppelCommand.RaiseCanExecuteChanged();
            ValiderCommand.RaiseCanExecuteChanged();
            AjouterProduitAppelCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(RaisonValidationImpossible));
            RaisePropertyChanged(nameof(NomFournisseurChoisi));
            RaisePropertyChanged(nameof(LibelleValider));
            RaisePropertyChanged(nameof(LibelleValiderSeul));
            RaisePropertyChanged(nameof(BadgeValider));
            MemoriserFournisseur(value);
            ReconstruireComparatif();
            RaisePropertyChanged(nameof(FrancoChoisi));
            // The balance and header loads are started without being awaited. The header is only
            // reloaded in call mode.
            ChargerSoldeChoisiAsync();
            if (IsModeAppel)
                ChargerEnteteAppelAsync();
            // The conditions are applied to a snapshot of Lignes, not to the live collection.
            AppliquerConditionsFournisseurAsync(Lignes.ToList());
        }
    }

    /// <summary>
    /// Null when nothing is chosen, when the id is Guid.Empty, or when the id is absent from the
    /// filtered list.
    /// </summary>
    public string? NomFournisseurChoisi =>
        _selectedFournisseurId is { } id && id != Guid.Empty
            ? _fournisseursFiltre.FirstOrDefault(f => f.Id == id)?.Value
            : null;

    /// Libellé du bouton de validation sans le compte des points à vérifier.
    public string LibelleValiderSeul
    {
        get
        {
            var libelle = LibelleValider;
            // Strips the " · ⚠ n" suffix that LibelleValider appends. For example, "Valider les 2
            // bons (F3) · ⚠ 3" becomes "Valider les 2 bons (F3)". An index of -1 or 0 returns the
            // label unchanged.
            var i = libelle.LastIndexOf(" · ⚠", StringComparison.Ordinal);
            return i <= 0 ? libelle : libelle.Substring(0, i);
        }
    }

    public string? BadgeValider
    {
        get
        {
            // In call mode only lines aimed at the chosen wholesaler are counted. Otherwise appel
            // stays Guid.Empty and every routed line counts.
            var appel = IsModeAppel ? _selectedFournisseurId ?? Guid.Empty : Guid.Empty;
            var lignes = Lignes
                .Where(l => l.QteCommandee > 0 && CibleDe(l) != Guid.Empty && !EstBloquee(l))
                .Where(l => appel == Guid.Empty || CibleDe(l) == appel)
                .ToList();
            // PointsAVerifierStructures is not called when there are no lines. Points with Gravite
            // 5 are excluded from the count.
            var n = lignes.Count == 0 ? 0 : PointsAVerifierStructures(lignes).Count(p => p.Gravite != 5);
            return n > 0 ? $"⚠ {n}" : null;
        }
    }

    public string LibelleValider
    {
        get
        {
            // Call mode always names the chosen wholesaler, whatever the individual lines target.
            if (IsModeAppel)
            {
                var nomAppel = NomFournisseurChoisi;
                var libelleAppel = !string.IsNullOrEmpty(nomAppel)
                    ? "Valider le bon — " + nomAppel + " (F3)"
                    : "Valider le bon (F3)";
                return libelleAppel + (NbPointsAVerifier is { } na && na > 0 ? $" · ⚠ {na}" : "");
            }
            var grossistes = GrossistesDuBon();
            var points = NbPointsAVerifier is { } n && n > 0 ? $" · ⚠ {n}" : "";
            if (grossistes.Count > 1)
                return $"Valider les {grossistes.Count} bons (F3){points}";
            // With exactly one target, that target's name is used, and it can differ from the
            // chosen wholesaler when lines are routed manually. With no target, the label falls
            // back to the chosen name.
            var nom = grossistes.Count == 1 ? NomDe(grossistes[0]) : NomFournisseurChoisi;
            return (!string.IsNullOrEmpty(nom) ? "Valider le bon — " + nom + " (F3)" : "Valider le bon (F3)") + points;
        }
    }

    /// <summary>
    /// Uses every line with a quantity, including blocked or NON_DISPONIBLE ones.
    /// MontantsParGrossiste, by contrast, keeps only retained lines.
    /// </summary>
    private List<Guid> GrossistesDuBon() =>
        Lignes.Where(l => l.QteCommandee > 0)
              .Select(CibleDe)
              .Where(id => id != Guid.Empty)
              .Distinct()
              .ToList();

    /// Ligne coincée : sa cible (non manuelle) est un fournisseur en rupture
    /// pour elle.
    private bool EstBloquee(LigneCommandeSet l) =>
        !l.CibleManuelle
        && l.Disponibilite != DisponibiliteFournisseur.NON_DISPONIBLE
        && l.FournisseursEnRupture.Contains(CibleDe(l));

    /// Une ligne est retenue dans la commande si on en veut (qté), que le
    /// répartiteur ne l'a pas écartée (NON_DISPONIBLE) et qu'elle n'est pas
    /// coincée sur un fournisseur en rupture.
    private bool EstRetenue(LigneCommandeSet l) =>
        l.QteCommandee > 0
        && l.Disponibilite != DisponibiliteFournisseur.NON_DISPONIBLE
        && !EstBloquee(l);

    /// À qui une ligne va : son appel manuel (par carte), sinon le grossiste
    /// choisi en tête de liste — il pilote toute la commande.
    /// Guid.Empty retourné seulement si aucun grossiste n'est choisi ET que la
    /// ligne n'a pas de cible manuelle.
    private Guid CibleDe(LigneCommandeSet l)
    {
        // A manual target counts only when it is set and non-empty. Otherwise the line follows the
        // chosen wholesaler.
        if (l.CibleManuelle && l.FournisseurCibleId is { } id && id != Guid.Empty)
            return id;
        return _selectedFournisseurId ?? Guid.Empty;
    }

    /// <summary>
    /// Falls back to the word "grossiste" when the id is not in the filtered list.
    /// </summary>
    private string NomDe(Guid fournisseurId) =>
        _fournisseursFiltre.FirstOrDefault(f => f.Id == fournisseurId)?.Value ?? "grossiste";

    /// Raison pour laquelle le bon ne peut pas être validé, sinon null.
    public string? RaisonValidationImpossible
    {
        get
        {
            // The checks run in order. With no chosen wholesaler and no manually routed line that
            // has a quantity, the user is asked to choose one. Next, a cart with no quantities is
            // rejected. Finally, an ordered line without a target is rejected, which can only
            // happen when no wholesaler is chosen.
            if ((_selectedFournisseurId is not { } id || id == Guid.Empty)
                && !Lignes.Any(l => l.QteCommandee > 0 && CibleDe(l) != Guid.Empty))
                return "Choisissez le grossiste dans « Commander au nom de » pour valider.";
            if (!Lignes.Any(l => l.QteCommandee > 0))
                return "Aucune quantité à commander.";
            if (Lignes.Any(l => l.QteCommandee > 0 && CibleDe(l) == Guid.Empty))
                return "Choisissez le grossiste dans « Commander au nom de » pour valider.";
            return null;
        }
    }

    public string ObjectifCouverture
    {
        get
        {
            // A fresh CentraleOptions instance supplies the shop's reference durations each time
            // the property is read.
            var opt = new DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services.CentraleOptions();
            // Only a horizon greater than 0 counts as a local choice. Null or 0 shows the shop
            // default with its delivery and safety breakdown.
            if (_horizonChoisi is > 0 and { } j)
                return $"Objectif : {j} j de stock (horizon choisi ici ; officine : {opt.CouvertureViseeJours} j)";
            return $"Objectif : {opt.CouvertureViseeJours} j de stock (livraison {opt.DelaiLivraisonJours} j + sécurité {opt.StockSecuriteJours} j)";
        }
    }

    /// Horizon de réapprovisionnement choisi pour le bon en cours (le besoin à
    /// commander grossit avec l'horizon).
    public HorizonOption HorizonChoisi
    {
        // When no option matches _horizonChoisi, including when it is null, the first option is
        // shown.
        get => HorizonsCouverture.FirstOrDefault(h => h.Jours == _horizonChoisi) ?? HorizonsCouverture[0];
        set
        {
            var jours = value?.Jours;
            // Only the day count is compared, so a null value stores a null horizon.
            if (jours == _horizonChoisi) return;
            _horizonChoisi = jours;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(ObjectifCouverture));
            MemoriserHorizon(jours);
            // Suggestions are reloaded only outside call mode and while reloading is not
            // suspended. The reload task is discarded.
            if (!IsModeAppel && !_suspendreRechargement)
                _ = LoadSuggestionsAsync();
        }
    }

    // ── Mémoire de l'horizon de couverture (SettingsService, même patron que
    //    le grossiste choisi). ──

    private static int? LireHorizonMemorise()
    {
        // Returns null when per-station memorisation is off or when loading the settings throws.
        if (!MemorisationPoste) return null;
        try { return DalvoNo.Setup.SettingsService.Load().CentraleCouvertureJours; }
        catch { return null; }
    }

    private static void MemoriserHorizon(int? jours)
    {
        // Write failures are swallowed, so an unsaved horizon only affects the current session.
        if (!MemorisationPoste) return;
        try
        {
            var s = DalvoNo.Setup.SettingsService.Load();
            s.CentraleCouvertureJours = jours;
            DalvoNo.Setup.SettingsService.Save(s);
        }
        catch { }
    }

    /// Franco du grossiste choisi (éditable ici en DA). Enregistré en base dès
    /// la saisie et propagé aux bons.
    public decimal? FrancoChoisi
    {
        // A franco of 0 or less is never stored. This getter returns null for a wholesaler without
        // an entry.
        get => _selectedFournisseurId is { } id && _francos.TryGetValue(id, out var v) ? v : null;
        set
        {
            // Edits are ignored until a wholesaler is chosen. A negative or null value is treated
            // as 0, which removes the entry.
            if (_selectedFournisseurId is not { } id || id == Guid.Empty) return;
            var v = Math.Max(0, value ?? 0);
            if (v > 0) _francos[id] = v; else _francos.Remove(id);
            RaisePropertyChanged(nameof(FrancoChoisi));
            var bon = FrancosBons.FirstOrDefault(b => b.FournisseurId == id);
            bon?.PoserFranco(v > 0 ? v : null);
            RaiseFranco();
            // The save runs in the background. The matching order and the dependent properties are
            // already updated before it starts.
            _ = EnregistrerFrancoAsync(id, v);
        }
    }

    private async System.Threading.Tasks.Task EnregistrerFrancoAsync(Guid id, decimal v)
    {
        try
        {
            await _repository.SetFrancoAsync(id, v);
            // A successful save clears any earlier error under the same "franco:" key. A failed
            // save replaces it with a warning that the value lasts only for this session.
            SignalerErreur("franco:" + id, null);
        }
        catch (Exception ex)
        {
            SignalerErreur("franco:" + id,
                $"⚠ Franco de {NomDe(id)} NON enregistré (base injoignable ?) — il vaut pour cette session seulement. {ex.Message}");
        }
    }

    private async System.Threading.Tasks.Task ChargerFrancosAsync()
    {
        try
        {
            var francos = await _repository.GetFrancosAsync();
            // The loaded dictionary replaces _francos on the UI thread. If loading fails, the
            // values already held are kept.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _francos = francos;
                RaisePropertyChanged(nameof(FrancoChoisi));
                RaiseFranco();
            });
        }
        catch { /* pas de mémoire de franco : la saisie manuelle reste */ }
    }

    private void RaiseFranco()
    {
        // The orders are rebuilt first, so every property raised afterwards reads up-to-date
        // amounts.
        MettreAJourBons();
        RaisePropertyChanged(nameof(FrancoInfo));
        RaisePropertyChanged(nameof(FrancoNonAtteint));
        RaisePropertyChanged(nameof(BudgetInfo));
        RaisePropertyChanged(nameof(ConsigneBudget));
        RaisePropertyChanged(nameof(ConsigneBudgetCourte));
        RaisePropertyChanged(nameof(PointsAVerifierInfo));
        RaisePropertyChanged(nameof(PointsAVerifierDetail));
        RaisePropertyChanged(nameof(AlerteAvantValidation));
        RaisePropertyChanged(nameof(PointsAVerifierCourts));
        RaisePropertyChanged(nameof(LibelleValider));
        RaisePropertyChanged(nameof(LibelleValiderSeul));
        RaisePropertyChanged(nameof(BadgeValider));
    }

    /// <summary>
    /// Sums MontantLigne of retained lines per target and drops Guid.Empty. For example, two lines
    /// of 300 and 200 for one wholesaler give a single entry of 500.
    /// </summary>
    private Dictionary<Guid, decimal> MontantsParGrossiste() =>
        Lignes.Where(EstRetenue).GroupBy(CibleDe)
              .Where(g => g.Key != Guid.Empty)
              .ToDictionary(g => g.Key, g => g.Sum(l => l.MontantLigne));

    public string? FrancoInfo
    {
        get
        {
            var ci = CultureInfo.CurrentCulture;
            var infos = new List<string>();
            var montants = MontantsParGrossiste();
            foreach (var (fid, montant) in montants)
            {
                // A wholesaler without a franco is listed only when several wholesalers share the
                // cart.
                if (!_francos.TryGetValue(fid, out var f) || f <= 0)
                {
                    // Bon chez un grossiste sans franco renseigné : le dire
                    // explicitement plutôt que de faire croire à un test de
                    // franco réussi. (Grossiste seul : rien à afficher.)
                    if (montants.Count > 1)
                        infos.Add($"{NomDe(fid)} : {montant.ToString("N2", ci)} DA (franco non renseigné)");
                    continue;
                }
                // For example, a franco of 10 000 with an order of 8 500 reads "il manque 1 500,00
                // DA" (the formatting follows the current culture).
                infos.Add(montant >= f
                    ? $"{NomDe(fid)} : franco {f.ToString("N0", ci)} DA atteint ✓"
                    : $"{NomDe(fid)} : franco {f.ToString("N0", ci)} DA — il manque {(f - montant).ToString("N2", ci)} DA");
            }
            return infos.Count > 0 ? string.Join(" · ", infos) : null;
        }
    }

    /// Met le tableau des bons en phase avec le panier : un bon par grossiste
    /// dont des lignes sont retenues.
    private void MettreAJourBons()
    {
        // Orders whose wholesaler no longer has retained lines are removed first. The ToList call
        // lets FrancosBons be changed while filtering.
        var bons = MontantsParGrossiste();
        foreach (var b in FrancosBons.Where(b => !bons.ContainsKey(b.FournisseurId)).ToList())
            FrancosBons.Remove(b);
        foreach (var (fid, montant) in bons)
        {
            var bon = FrancosBons.FirstOrDefault(x => x.FournisseurId == fid);
            if (bon is null)
            {
                // The table's editor callback stores the franco and saves it like the FrancoChoisi
                // setter. It raises fewer properties and does not rebuild the orders.
                bon = new FrancoBon(fid, NomDe(fid), (id2, v) =>
                {
                    // Éditeur du tableau : la saisie fait foi immédiatement.
                    if (v > 0) _francos[id2] = v; else _francos.Remove(id2);
                    if (id2 == _selectedFournisseurId)
                        RaisePropertyChanged(nameof(FrancoChoisi));
                    RaisePropertyChanged(nameof(FrancoInfo));
                    RaisePropertyChanged(nameof(FrancoNonAtteint));
                    RaisePropertyChanged(nameof(DetteTotaleInfo));
                    _ = EnregistrerFrancoAsync(id2, v);
                }, CompleterAuFranco);
                FrancosBons.Add(bon);
                // Uses the cached account when it is present. Otherwise the account is loaded in
                // the background and attached later.
                if (_comptes.TryGetValue(fid, out var c)) bon.Compte = c;
                else _ = ChargerCompteAsync(fid);
            }
            // The franco, amount and FluxTendu flag are re-applied on every pass, for new and
            // existing orders alike.
            bon.PoserFranco(_francos.TryGetValue(fid, out var fr) && fr > 0 ? fr : null);
            bon.Montant = montant;
            bon.FluxTendu = EstFluxTendu;
        }
        RaisePropertyChanged(nameof(DetteTotaleInfo));
        MajEcheancier();
    }

    private async System.Threading.Tasks.Task ChargerCompteAsync(Guid fid)
    {
        try
        {
            var c = await _repository.GetCompteGrossisteAsync(fid);
            Application.Current.Dispatcher.Invoke(() =>
            {
                var bon = FrancosBons.FirstOrDefault(b => b.FournisseurId == fid);
                // The order may have been removed while the account was loading, so only an order
                // still present receives it.
                if (bon != null) bon.Compte = c;   // recalcule la dette APRÈS bon
            });
        }
        catch { /* donnée optionnelle */ }
    }

    /// Récapitulatif des bons du panier : montant total et dette après
    /// validation chez ces grossistes.
    public string? DetteTotaleInfo
    {
        get
        {
            // Null when the cart has no orders.
            if (FrancosBons.Count == 0) return null;
            var ci = CultureInfo.CurrentCulture;
            var montant = FrancosBons.Sum(b => b.Montant);
            var apres = FrancosBons.Sum(b => b.DetteApres);
            // The total debt shows "…" until every order has its account.
            var complet = FrancosBons.All(b => b.Compte != null);
            return $"{FrancosBons.Count} bon(s) · {montant.ToString("N2", ci)} DA · " +
                   $"dette après validation {(complet ? apres.ToString("N2", ci) + " DA" : "…")}" +
                   " chez ces grossistes (soldes + bons ouverts + ces bons)";
        }
    }

    /// Au moins un bon est sous le franco de son grossiste.
    public bool FrancoNonAtteint =>
        MontantsParGrossiste().Any(kv => _francos.TryGetValue(kv.Key, out var f) && f > 0 && kv.Value < f);

    /// Solde du grossiste choisi après validation du bon en cours (solde affiché
    /// + bon courant). Le « solde du compte » déjà sur la ligne reste le solde
    /// actuel, seul chiffre réellement connu du logiciel.
    public string? SoldeApresBonInfo
    {
        get
        {
            // Null when no balance is loaded or no wholesaler is chosen. For example, a balance of
            // 50 000 with a current order of 12 000 shows 62 000. Without retained lines the order
            // counts as 0.
            if (_soldeChoisi is not { } solde || _selectedFournisseurId is not { } id || id == Guid.Empty)
                return null;
            var montants = MontantsParGrossiste();
            var bon = montants.TryGetValue(id, out var m) ? m : 0m;
            return "Après ce bon : " + (solde + bon).ToString("N2", CultureInfo.CurrentCulture) + " DA";
        }
    }

    public string? SoldeChoisiInfo
    {
        get => _soldeChoisiInfo;
        // Only this class sets the value. SetProperty notifies bindings only when the text
        // changes.
        private set => SetProperty(ref _soldeChoisiInfo, value);
    }
}
