using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
    {
        private async Task ChargerGrandsConsommateursAsync(
            IReadOnlyList<LigneCommandeSet> lignes, CancellationToken ct)
        {
            if (lignes is null || lignes.Count == 0) return;

            // One query for the distinct products; every line of the same product then gets the
            // same result.
            var produits = lignes.Select(l => l.ProduitId).Distinct().ToList();
            var parProduit = await _repository.GetGrandsConsommateursAsync(produits, ct);
            // The result is dropped if cancelled during the query, so stale data is never written
            // to the lines.
            if (ct.IsCancellationRequested) return;

            // Assignment happens on the UI thread because lines are bound to the grid; products
            // absent from the result keep their previous value.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var l in lignes)
                    if (parProduit.TryGetValue(l.ProduitId, out var gc))
                        l.GrandsConsommateurs = gc;
            });
        }
        private void OnLignePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // While a batch of conditions is being applied, no announcement, recomputation or
            // total update runs, including the totals at the end of this handler.
            if (_applicationConditions) return; // on n'annonce / recalcule pas au milieu d'une écriture batch
            if (sender is LigneCommandeSet l && !l.EnRecalcul)
            {
                // Le bonus est calculé sur la quantité — efface la marque
                // des lignes reprises du bon-fou, sinon elles partiraient
                // en repliement AVANT le calcul (ou avec l'explication
                // mensongère « repris du bon-fou »).
                if (e.PropertyName is nameof(LigneCommandeSet.TypeBonus)
                    or nameof(LigneCommandeSet.ValeurBonus)
                    or nameof(LigneCommandeSet.RemiseSupplementaire))
                    l.BonusRepris = false;
                // Any quantity change reaching this point is treated as typed by the user, which
                // EstQuantiteSuspecte and AnnoncerAsync rely on.
                if (e.PropertyName == nameof(LigneCommandeSet.QteCommandee))
                    l.QteSaisie = true;
                if (e.PropertyName is nameof(LigneCommandeSet.Colis)
                    or nameof(LigneCommandeSet.NonSubstituable)
                    or nameof(LigneCommandeSet.StockMinimum)
                    or nameof(LigneCommandeSet.CouvertureProduitJours))
                {
                    // Not awaited so the edit stays responsive; the discard means save failures
                    // are not observed here.
                    _ = EnregistrerReglagesAsync(l);   // fire & forget, jamais await
                    if (e.PropertyName == nameof(LigneCommandeSet.NonSubstituable))
                    {
                        if (l.NonSubstituable) _nonSubstituables.Add(l.ProduitId);
                        else _nonSubstituables.Remove(l.ProduitId);
                        // « sur les lignes déjà rouges » (CHANGELOG) — l'alerte
                        // instances prend le mot telle quelle ligne par ligne.
                        RecalculerSuggestions(Lignes.ToList());
                    }
                    else RecalculerSuggestions(new[] { l });       // ← stock mini / autonomie
                }
                if (e.PropertyName == nameof(LigneCommandeSet.Disponibilite) && IsModeAppel
                    && l.Disponibilite != DisponibiliteFournisseur.NON_DISPONIBLE
                    && _selectedFournisseurId is Guid okId)
                    l.FournisseursEnRupture.Remove(okId);  // l'agent se ravise
                // Only a change of availability, or a quantity typed on a quota line, is sent as
                // an announcement, and only with a non-empty selected supplier in call mode.
                if (IsModeAppel && _selectedFournisseurId is { } fid
                    && fid != Guid.Empty
                    && (e.PropertyName == nameof(LigneCommandeSet.Disponibilite)
                        || (e.PropertyName == nameof(LigneCommandeSet.QteCommandee)
                            && l.Disponibilite == DisponibiliteFournisseur.DISPONIBLE_QUOTA)))
                    _ = AnnoncerAsync(fid, l);
                if (IsModeAppel && e.PropertyName == nameof(LigneCommandeSet.QteCommandee)
                    && _selectedFournisseurId is Guid mieuxFid)
                    MettreAJourMieuxAilleurs(l, mieuxFid);

                
                if (e.PropertyName == nameof(LigneCommandeSet.QteCommandee) && l.BonusRepris)
                    ReappliquerOffres(l);

                // Quantité ou dispo : l'analyse des instances est à jour,
                // on peut afficher le total. (QteInstances se reconstruit
                // côté fournisseur ; côté grossiste il est fixe et l'alerte
                // se formait avant qu'on tape la quantité.)
                if (IsModeAppel && e.PropertyName == nameof(LigneCommandeSet.Disponibilite)
                    && l.QteInstances > 0)
                    AlerteInstanceAppel = ComposerAlerteInstances();

                // Le choix de répartition change le contenu des lignes,
                // pas juste leur montant — la grille se reconstruit pour
                // ne garder que les lignes du fournisseur choisi.
                if ((e.PropertyName == nameof(LigneCommandeSet.FournisseurCibleId)
                        || e.PropertyName == nameof(LigneCommandeSet.CibleManuelle))
                    && IsModeAppel)
                    Application.Current?.Dispatcher.BeginInvoke(ReconstruireLignesAppel);
            }
            // Outside the EnRecalcul check, so totals follow these properties even for lines being
            // recalculated.
            if (e.PropertyName is nameof(LigneCommandeSet.QteCommandee)
                or nameof(LigneCommandeSet.PrixAchat)
                or nameof(LigneCommandeSet.MontantLigne)
                or nameof(LigneCommandeSet.Disponibilite))
                RecomputeTotals();
        }
        internal string? ComposerAlerteInstances()
        {
            // Lines with instances whose availability is still INCONNU, or fully DISPONIBLE, are
            // left out; any other state except NON_DISPONIBLE is labelled "quota".
            var bloquees = Lignes.Where(x => x.QteInstances > 0
                                          && x.Disponibilite is not (DisponibiliteFournisseur.INCONNU or DisponibiliteFournisseur.DISPONIBLE)).ToList();
            if (bloquees.Count == 0) return null;
            return "⚠ Attendu(s) par des instances CHIFA, à commander chez un autre grossiste : "
                 + string.Join(" · ", bloquees.Select(x =>
                       $"{x.NomProduit} ({x.QteInstances:0.##} bte(s), "
                       + (x.Disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE ? "rupture" : "quota") + ")"));
        }

        public string? AlerteInstanceAppel
        {
            get => _alerteInstanceAppel;
            private set => SetProperty(ref _alerteInstanceAppel, value);
        }
        private void ReappliquerOffres(LigneCommandeSet l)
        {
            var fid = CibleDe(l);
            // Does nothing unless the line has a target supplier with at least one cached offer
            // for this product; missing purchase conditions are allowed and passed as null.
            if (fid == Guid.Empty
                || !_promosCache.TryGetValue(fid, out var byProd)
                || !byProd.TryGetValue(l.ProduitId, out var offres)
                || offres.Count == 0) return;
            _conditionsCache.TryGetValue(fid, out var condMap);
            ConditionsAchat? cond = null; condMap?.TryGetValue(l.ProduitId, out cond);
            var saisi = l.QteSaisie;
            // The flag makes OnLignePropertyChanged return early for every change
            // AppliquerConditions causes, so those writes neither recurse into ReappliquerOffres
            // nor mark the quantity as typed; the finally guarantees it is reset even if applying
            // throws.
            _applicationConditions = true;
            try
            {
                // QteSaisie is forced on while applying conditions and restored to its previous
                // value afterwards, so the line keeps its original typed/untyped status.
                l.QteSaisie = true;
                AppliquerConditions(l, cond, offres);
                l.QteSaisie = saisi;
            }
            finally { _applicationConditions = false; }
            // Runs after the flag is cleared; explanation, totals and the version counter are
            // refreshed once for the whole batch.
            l.RaiseExplication();           // la quantité a changé → le texte du bonus aussi (sinon il montre l'ancienne)
            RecomputeTotals();
            VersionLignes++;
        }
        private async Task AnnoncerAsync(Guid fid, LigneCommandeSet l)
        {
            var dispo = l.Disponibilite;
            // A quota is recorded with the typed quantity only when the user actually entered one;
            // otherwise 0 is passed, which MemoriserAnnonce takes as no clear note and leaves the
            // supplier's notes as they were.
            var qte = dispo == DisponibiliteFournisseur.DISPONIBLE_QUOTA && l.QteSaisie
                ? l.QteCommandee : 0m;
            l.AgeAnnonceJours = null;   // fraîche : le repli d'origine revient
            l.DisponibiliteChez = dispo == DisponibiliteFournisseur.INCONNU ? null : fid;
            var avantRupture = l.FournisseursEnRupture.Contains(fid);
            var avantQuota = l.QuotasConnus.TryGetValue(fid, out var q) ? q : (decimal?)null;
            var avantDate = l.DatesAnnonces.TryGetValue(fid, out var d0) ? d0 : (DateTime?)null;
            // The rollback snapshot is taken before MemoriserAnnonce so a failed repository call
            // can restore the rupture set, quota and date for this supplier exactly as they were;
            // taking it afterwards would restore the new values.
            MemoriserAnnonce(l, fid, dispo, qte, DateTime.Now);  // ← immédiat, À PAS fire&forget

            // Le repli (« ailleurs ») se recalcule au collage : réseau de la
            // banque + de chaque fournisseur à chaque annonce d'une base de
            // 250 lignes, simultanée ET sur le fil de l'UI. Collage de onze :
            // freinage et compteur mort. Sérialisé, et appliqué sous le
            // verrou d'annonce pour ne pas écraser la suivante.
            await _verrouAnnonce.WaitAsync();
            try
            {
                await _repository.AnnoncerAsync(fid, l.ProduitId, dispo, qte);

                // Banderole qui confirme — sans ça rien ne dit ce qui a été noté.
                var qc = CultureInfo.CurrentCulture;
                var fait = dispo switch
                {
                    DisponibiliteFournisseur.NON_DISPONIBLE =>
                        $"{l.NomProduit} : rupture notée chez {NomDe(fid)} (15 j) — Ctrl+D si c'est une erreur",
                    // Pas de quantité saisie : elle reste dans « À commander » et
                    // pèse dans les totaux. Afficher « quota de 0 noté » (réponse
                    // habituelle : numéro de fiche, statut) faisait noter un quota de
                    // 0 la seconde d'après (2026-06-15).
                    DisponibiliteFournisseur.DISPONIBLE_QUOTA when !l.QteSaisie =>
                        $"{l.NomProduit} : quota noté chez {NomDe(fid)} — TAPEZ la quantité ACCORDÉE dans « À commander » (le reste sera à commander ailleurs)",
                    DisponibiliteFournisseur.DISPONIBLE_QUOTA =>
                        $"{l.NomProduit} : quota de {qte.ToString("0.##", qc)} noté chez {NomDe(fid)} — Ctrl+D si c'est une erreur",
                    _ => $"{l.NomProduit} : disponible chez {NomDe(fid)}"
                };
                SignalerErreurAnnonce(l.ProduitId, null);
                System.Windows.Application.Current?.Dispatcher.Invoke(
                    () => DerniereAnnonce = "✓ " + fait);
                // Instances de la base : leur couverture se lit maintenant sur
                // les annonces qu'on vient de noter.
                if (l.QteInstances > 0 || l.NbInstances > 0)
                    LoadBesoinsAsync();
            }catch(Exception ex){
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Restores the three maps from the snapshot on the UI thread; QuotasServis,
                    // cleared by MemoriserAnnonce, is not part of the snapshot and stays cleared.
                    if (avantRupture) l.FournisseursEnRupture.Add(fid); else l.FournisseursEnRupture.Remove(fid);
                    if (avantQuota.HasValue) l.QuotasConnus[fid] = avantQuota.Value; else l.QuotasConnus.Remove(fid);
                    if (avantDate.HasValue) l.DatesAnnonces[fid] = avantDate.Value; else l.DatesAnnonces.Remove(fid);
                });
                SignalerErreurAnnonce(l.ProduitId,@$"⚠ « {l.NomProduit} » : l'annonce n'a pas pu être enregistrée ({ex.Message}). Elle vaut pour ce bon seulement — refaites-la après F5.");
            }
            finally { _verrouAnnonce.Release(); }
        }
        /// <summary>
        /// Met à jour les notes <i>et</i> la date de la store du jour — c'est la
        /// date qui la distingue des vieilles annonces que la banque a reprises
        /// au secours (date de chargement, pas de l'annonce).
        ///
        /// Uniquement quand la note est claire. Une quantité vide ou à zéro ne dit
        /// pas « quota de 0 » : elle dit « peut-être un quota, je n'ai pas eu le
        /// temps de le lire au téléphone ». Y voir un quota de zéro effaçait la
        /// rupture du secours et la faisait réapparaître en rose sur les autres
        /// grossistes — la même confusion que l'affichage, portée au niveau du
        /// modèle (2026-06-15).
        /// </summary>
        internal static void MemoriserAnnonce(LigneCommandeSet l, Guid fid,
                                              DisponibiliteFournisseur dispo,
                                              decimal qte, DateTime quand)
        {
            // A quota with no quantity is not a clear note: the previous state stays as it was.
            if (dispo == DisponibiliteFournisseur.DISPONIBLE_QUOTA && qte <= 0) return;
            // All three per-supplier notes are cleared first so a new announcement fully replaces
            // the previous one; e.g. a rupture followed by a quota leaves only the quota.
            l.FournisseursEnRupture.Remove(fid);
            l.QuotasConnus.Remove(fid);
            l.QuotasServis.Remove(fid);   // le même agent : le reçu du jour n'a plus de sens

            // INCONNU withdraws the announcement: the date is removed too, so nothing is left for
            // this supplier.
            if (dispo == DisponibiliteFournisseur.INCONNU)
            {
                l.DatesAnnonces.Remove(fid);
                return;
            }
            if (dispo == DisponibiliteFournisseur.NON_DISPONIBLE)
                l.FournisseursEnRupture.Add(fid);
            else
                l.QuotasConnus[fid] = qte;
            // The date is written only for a definite announcement (rupture or quota); it is the
            // passed-in time, not a load time.
            l.DatesAnnonces[fid] = quand;
        }
        public string? RupturesAppelInfo
        {
            get
            {
                if (!IsModeAppel || _selectedFournisseurId is not Guid fid) return null;
                var n = LignesAppel.Count(l => l.Disponibilite == DisponibiliteFournisseur.NON_DISPONIBLE
                                           && (l.QteSuggere > 0 || l.QteCommandee > 0));
                return n == 0 ? null
                     : $"{n} rupture(s) notée(s) chez {NomDe(fid)} : à commander chez un autre grossiste (« Grossiste : » en haut)";
            }
        }
        public string? DerniereValidation
        {
            get => _derniereValidation;
            private set => SetProperty(ref _derniereValidation, value);
        }

        public DelegateCommand OuvrirJournalCommand => _ouvrirJournalCommand ??= new DelegateCommand(() =>
        {
            DerniereValidation = null;
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "CommandesJournalView");
        });

        public string? DerniereAnnonce
        {
            get => _derniereAnnonce;
            private set => SetProperty(ref _derniereAnnonce, value);
        }
        private void RecomputeTotals()
        {
            // In call mode the totals count only lines targeted at the selected supplier;
            // otherwise every retained line.
            var fid = IsModeAppel && _selectedFournisseurId is Guid f ? f : Guid.Empty;
            // The blocked flag is refreshed before the totals so the properties raised below read
            // current values.
            foreach (var l in Lignes)
                l.BloqueeChezSonGrossiste = l.QteCommandee > 0 && EstBloquee(l);
            var sel = Lignes.Where(l => EstRetenue(l) && (fid == Guid.Empty || CibleDe(l) == fid)).ToList();
            TotalLignes   = sel.Count;
            TotalQte      = sel.Sum(l => l.QteCommandee);
            // Rounded to 2 decimals after summing, not per line.
            TotalMontant  = Math.Round(sel.Sum(l => l.MontantLigne), 2);
            ValiderCommand.RaiseCanExecuteChanged();   // SERT — lit IsModeAppel/_selectedFournisseurId en interne
            RaisePropertyChanged(nameof(RaisonValidationImpossible));
            RaisePropertyChanged(nameof(TotalQteTexte));
            RaisePropertyChanged(nameof(TotalMontantTexte));
            RaisePropertyChanged(nameof(PrixHorsFournisseurInfo));
            RaisePropertyChanged(nameof(ConditionsTotalesInfo));
            RaisePropertyChanged(nameof(LibelleValider));
            RaisePropertyChanged(nameof(LibelleValiderSeul));
            RaisePropertyChanged(nameof(BadgeValider));
            RaisePropertyChanged(nameof(EstReparti));
            RaisePropertyChanged(nameof(SoldeApresBonInfo));
            RaisePropertyChanged(nameof(InstancesNonCouvertesInfo));
            RaisePropertyChanged(nameof(AppelFrancoInfo));
            RaisePropertyChanged(nameof(BloqueesInfo));
            RaisePropertyChanged(nameof(RupturesAppelInfo));
            RaisePropertyChanged(nameof(PaliersProchesInfo));
            RaisePropertyChanged(nameof(BudgetInfo));           // ← les deux dépendent du total à l'écran
            RaisePropertyChanged(nameof(BudgetAppelInfo));
            RaisePropertyChanged(nameof(BudgetAppelDetail));
            RaisePropertyChanged(nameof(ConsigneBudget));
            RaisePropertyChanged(nameof(ConsigneBudgetCourte));
            RaisePropertyChanged(nameof(PeutReporter));
            RaisePropertyChanged(nameof(BudgetAppelDepasse));
            RaisePropertyChanged(nameof(PointsAVerifierInfo));
            RaisePropertyChanged(nameof(PointsAVerifierDetail));
            RaisePropertyChanged(nameof(AlerteAvantValidation));
            RaisePropertyChanged(nameof(PointsAVerifierCourts));
            RaisePropertyChanged(nameof(LibelleValider));
            RaisePropertyChanged(nameof(LibelleValiderSeul));
            RaisePropertyChanged(nameof(BadgeValider));
            RaisePropertyChanged(nameof(BudgetDepasse));
            RaisePropertyChanged(nameof(PaliersProchesInfo));
            RaisePropertyChanged(nameof(PointsAVerifierInfo));
            RaisePropertyChanged(nameof(PointsAVerifierDetail));
            RaisePropertyChanged(nameof(AlerteAvantValidation));
            RaisePropertyChanged(nameof(PointsAVerifierCourts));
            RaisePropertyChanged(nameof(LibelleValider));
            RaisePropertyChanged(nameof(LibelleValiderSeul));
            RaisePropertyChanged(nameof(BadgeValider));

            RaiseFranco();
        }

        /// <summary>
        /// Budget du jour pour les fournisseurs, à l'échelle du paiement semaine.
        /// Le pied des totaux dit s'il est dépassé — c'est le fait
        /// à voir avant de confirmer, pas un ornement.
        /// </summary>
        public decimal? BudgetJour
        {
            get => _budgetJour;
            set
            {
                // Zero, negative or null all mean "no budget", and every budget message then
                // returns null.
                decimal? v = value is > 0m ? value : null;
                if (!SetProperty(ref _budgetJour, v)) return;
                RaisePropertyChanged(nameof(BudgetInfo));
                RaisePropertyChanged(nameof(BudgetAppelInfo));
                RaisePropertyChanged(nameof(BudgetAppelDetail));
                RaisePropertyChanged(nameof(ConsigneBudget));
                RaisePropertyChanged(nameof(ConsigneBudgetCourte));
                RaisePropertyChanged(nameof(PeutReporter));
                RaisePropertyChanged(nameof(BudgetAppelDepasse));
                RaisePropertyChanged(nameof(PointsAVerifierInfo));
                RaisePropertyChanged(nameof(PointsAVerifierDetail));
                RaisePropertyChanged(nameof(AlerteAvantValidation));
                RaisePropertyChanged(nameof(PointsAVerifierCourts));
                RaisePropertyChanged(nameof(LibelleValider));
                RaisePropertyChanged(nameof(LibelleValiderSeul));
                RaisePropertyChanged(nameof(BadgeValider));
                RaisePropertyChanged(nameof(BudgetDepasse));
                RaisePropertyChanged(nameof(PaliersProchesInfo));
                MemoriserBudgetEtArrondi();
            }
        }

        /// <summary>
        /// Quantité saisie très au-dessus de ce qu'une ligne appelle — typiquement
        /// « 120 » pour 12 quintuplées au détail. Règle prudente :
        /// dizaine+ et triple de ce qu'il faut, ou saut de 5 sur une ligne basse.
        /// </summary>
        internal static bool EstQuantiteSuspecte(LigneCommandeSet l)
        {
            if (!l.QteSaisie) return false;
            // A quantity at or below the target tier is never flagged, even when far above the
            // suggestion.
            if (l.QteCommandee <= l.PalierCible.GetValueOrDefault()) return false;
            // E.g. suggested 4: 13 is flagged (more than 10 and more than 12); suggested 2: 7 is
            // flagged (3× and +5) while 6 is not. With no suggestion the first rule compares
            // against 1.
            return (l.QteCommandee > 10 && l.QteCommandee > 3 * Math.Max(l.QteSuggere, 1))
                || (l.QteSuggere > 0 && l.QteCommandee >= 3 * l.QteSuggere && l.QteCommandee - l.QteSuggere >= 5);
        }
        /// <summary>
        /// Montant de toutes les lignes retenues à l'écran, tous grossistes confondus.
        /// </summary>
        private decimal TotalTousLesBons => Lignes.Where(EstRetenue).Sum(l => l.MontantLigne);

        public decimal DejaCommandeAujourdhui
        {
            get => _dejaCommandeAujourdhui;
            private set
            {
                if (!SetProperty(ref _dejaCommandeAujourdhui, value)) return;
                RaisePropertyChanged(nameof(BudgetInfo));
                RaisePropertyChanged(nameof(BudgetAppelInfo));
                RaisePropertyChanged(nameof(BudgetAppelDetail));
                RaisePropertyChanged(nameof(ConsigneBudget));
                RaisePropertyChanged(nameof(ConsigneBudgetCourte));
                RaisePropertyChanged(nameof(PeutReporter));
                RaisePropertyChanged(nameof(BudgetAppelDepasse));
                RaisePropertyChanged(nameof(PointsAVerifierInfo));
                RaisePropertyChanged(nameof(PointsAVerifierDetail));
                RaisePropertyChanged(nameof(AlerteAvantValidation));
                RaisePropertyChanged(nameof(PointsAVerifierCourts));
                RaisePropertyChanged(nameof(LibelleValider));
                RaisePropertyChanged(nameof(LibelleValiderSeul));
                RaisePropertyChanged(nameof(BadgeValider));
                RaisePropertyChanged(nameof(BudgetDepasse));
                RaisePropertyChanged(nameof(PaliersProchesInfo));
            }
        }

        private decimal TotalJournee => _dejaCommandeAujourdhui + TotalTousLesBons;

        /// <summary>
        /// Compares against everything on screen for all suppliers plus what was already ordered
        /// today.
        /// </summary>
        public bool BudgetDepasse => _budgetJour is decimal b && TotalJournee > b;

        /// <summary>
        /// Ce bon + bons déjà passés aujourd'hui — pour un appel, c'est ce qui
        /// sortira chez CE grossiste, confirmation de F3 comprise.
        /// </summary>
        private decimal TotalAppelEtJournee =>
            _dejaCommandeAujourdhui
            + (_selectedFournisseurId is Guid f && MontantsParGrossiste().TryGetValue(f, out var m)
                ? m : 0m);

        /// <summary>
        /// Détail chiffré du garde-fou d'appel — sans lui, la pharmacienne ne SAIT
        /// PAS que ce qu'elle voit à l'écran n'est pas ce qui partira.
        /// </summary>
        public string? BudgetAppelDetail
        {
            get
            {
                if (_budgetJour is not decimal b) return null;
                var c = CultureInfo.CurrentCulture;
                return $"Budget du jour {b.ToString("N0", c)} DA. Ce bon + bons déjà passés aujourd'hui : {TotalAppelEtJournee.ToString("N2", c)} DA — le chiffre que la confirmation de F3 reprendra. "
                     + $"Tous les bons à l'écran (autres grossistes compris) : {TotalJournee.ToString("N2", c)} DA, le chiffre du pied de la grille.";
            }
        }

        /// <summary>
        /// L'alerte du bon-fou compte ce qui est DÉJÀ PARTI aujourd'hui, en plus
        /// du bon en cours chez ce grossiste.
        /// </summary>
        public bool BudgetAppelDepasse
            => _budgetJour is decimal b && TotalAppelEtJournee > b;
        public string? BudgetInfo
        {
            get
            {
                if (BudgetJour is not decimal b) return null;
                var c = CultureInfo.CurrentCulture;
                var total    = TotalJournee;
                var dejaCommande = _dejaCommandeAujourdhui > 0
                    ? $" (dont {_dejaCommandeAujourdhui.ToString("N0", c)} déjà commandés aujourd'hui)" : "";
                // Uses only the entry with a 7-day horizon; the weekly total adds the amount due
                // within 7 days to the day's total.
                var semaine  = _echeancier?.FirstOrDefault(e => e.jours == 7);
                var aSemaine = semaine is { montant: > 0 } s
                    ? $" · + {s.montant.ToString("N0", c)} DA à payer sous 7 j"
                      + (s.echu > 0 ? $" (dont {s.echu.ToString("N0", c)} échus)" : "")
                      + $" ⇒ sorties de la semaine {(s.montant + total).ToString("N0", c)} DA"
                    : "";
                // A total exactly equal to the budget counts as within budget, matching
                // BudgetDepasse, which uses a strict comparison.
                return total <= b
                    ? $"Budget du jour {b.ToString("N0", c)} · reste {(b - total).ToString("N2", c)} DA{dejaCommande}{aSemaine}"
                    : $"Budget du jour {b.ToString("N0", c)} · DÉPASSÉ de {(total - b).ToString("N2", c)} DA{dejaCommande}{aSemaine}";
            }
        }
    }
}
