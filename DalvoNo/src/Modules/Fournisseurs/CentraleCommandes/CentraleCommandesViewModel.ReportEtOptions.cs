/*
 * Works out which of the day's order lines can be postponed to keep within the daily budget, warns
 * when that would push a wholesaler under its franco, and can undo the last postponement. The same
 * partial class also holds the calculation options, which are saved per workstation, and collects
 * the error and information banners. LignesAReporter is the core selection. PeutReporter,
 * ConsigneBudget and ConsigneBudgetCourte all call it again each time they are read, and
 * FrancosCassesPar checks the lines it picks. Changing an option triggers either an asynchronous
 * suggestion reload or an in-place recalculation, unless _suspendreRechargement is set while
 * several options are applied together.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
    {
        /// <summary>
        /// Picks lines greedily until the day's excess over the budget is covered. With no budget,
        /// or a total at or under it, it returns an empty list. Candidates must be retained, have
        /// no instance quantity, be substitutable and have either a season or at least one day of
        /// coverage. Seasonal lines also need their peak more than 3 days away and must not be at
        /// full peak. Best-covered lines come first, then the larger amounts.
        /// </summary>
        internal List<LigneCommandeSet> LignesAReporter()
        {
            if (_budgetJour is not decimal b)
                return new List<LigneCommandeSet>();
            // Example: a day total of 120000 against a budget of 100000 gives 20000 to postpone.
            var aReporter = TotalJournee - b;
            if (aReporter <= 0)
                return new List<LigneCommandeSet>();

            var choisies = new List<LigneCommandeSet>();
            var quiCassentLeFranco = new List<LigneCommandeSet>();
            var instances = new List<LigneCommandeSet>();
            var montants = MontantsParGrossiste();

            var ordre = Lignes.Where(EstRetenue)
                .Where(l => l.QteInstances <= 0 && !l.NonSubstituable
                            && (l.EnSaison || l.JoursDeCouverture >= 1))
                .Where(l => !l.EnSaison || l.PicDansJours > 3 && !l.EnPleinPic)
                .OrderByDescending(l => l.JoursDeCouverture)
                .ThenByDescending(l => l.MontantLigne);

            foreach (var l in ordre)
            {
                // The check comes before the line is taken, so the last chosen line can overshoot.
                // With 20000 to cover and lines of 15000 and 8000, both are taken, leaving -3000.
                if (aReporter <= 0) break;
                // Lines whose removal would drop their wholesaler from at-or-above franco to below
                // it are held back, not dropped. Chosen lines reduce montants, so later franco
                // checks see the amounts already lowered.
                if (CasseLeFranco(CibleDe(l), montants, l.MontantLigne))
                    quiCassentLeFranco.Add(l);
                else
                {
                    choisies.Add(l);
                    aReporter -= l.MontantLigne;
                    montants[CibleDe(l)] -= l.MontantLigne;
                }
            }
            // Second pass: lines held back for the franco are taken in the same priority order,
            // only while some excess still remains.
            foreach (var l in quiCassentLeFranco.Concat(instances))
            {
                if (aReporter <= 0) break;
                choisies.Add(l);
                aReporter -= l.MontantLigne;
                montants[CibleDe(l)] -= l.MontantLigne;
            }

            return choisies;
        }

        /// <summary>Reporter ces lignes ferait-il repasser sous le franco ?</summary>
        private bool CasseLeFranco(Guid grossiste, Dictionary<Guid, decimal> montants, decimal retire)
            => _francos.TryGetValue(grossiste, out var franco) && franco > 0
               && montants.TryGetValue(grossiste, out var actuel) && actuel >= franco
               && actuel - retire < franco;

        /// <summary>On prévient quand reporter ces lignes fait passer leur grossiste sous son franco, ou l'en éloigne encore.</summary>
        internal List<string> FrancosCassesPar(IReadOnlyCollection<LigneCommandeSet> reportees)
        {
            var c = CultureInfo.CurrentCulture;
            var montants = MontantsParGrossiste();
            var resultat = new List<string>();
            foreach (var (grossiste, montant) in montants)
            {
                if (!_francos.TryGetValue(grossiste, out var franco) || franco <= 0)
                    continue;
                var reporte = reportees.Where(l => CibleDe(l) == grossiste).Sum(l => l.MontantLigne);
                if (reporte <= 0)
                    continue;
                var apres = montant - reporte;
                if (montant >= franco && apres < franco)
                    resultat.Add($"{NomDe(grossiste)} passerait sous son franco (il manquerait {(franco - apres).ToString("N0", c)} DA)");
                else if (montant < franco)
                    resultat.Add($"{NomDe(grossiste)} s'éloignerait de son franco (il manquerait {(franco - apres).ToString("N0", c)} DA au lieu de {(franco - montant).ToString("N0", c)})");
            }
            return resultat;
        }

        /// <summary>
        /// Re-runs the full selection on each read.
        /// </summary>
        public bool PeutReporter => BudgetDepasse && LignesAReporter().Count > 0;

        public DelegateCommand ReporterPourBudgetCommand { get; private set; } = null!;

        /// <summary>
        /// Saves each postponed line's product, name, quantity and QteSaisie flag before setting
        /// its quantity to zero, so AnnulerReport can put them back. Totals are then recomputed,
        /// VersionLignes is bumped and the dependent properties are notified.
        /// </summary>
        private void ReporterPourBudget()
        {
            var reportees = LignesAReporter();
            if (reportees.Count == 0) return;
            _dernierReport = reportees.Select(l => (l.ProduitId, l.NomProduit, l.QteCommandee, l.QteSaisie)).ToList();
            foreach (var l in reportees)
            {
                l.QteCommandee = 0;
                l.QteSaisie = true;
            }
            RecomputeTotals();
            VersionLignes++;
            RaiseReport();
        }

        /// <summary>
        /// The figure shown for each product is the quantity that was ordered before postponing,
        /// since the snapshot's second value comes from QteCommandee.
        /// </summary>
        public string? ReportInfo
            => _dernierReport.Count == 0
                ? null
                : $"Reporté à demain : {string.Join(", ", _dernierReport.Select(r => $"{r.Nom} ({r.Restant.ToString("0.##", CultureInfo.CurrentCulture)})"))}";

        public bool PeutAnnulerReport => _dernierReport.Count > 0;

        public DelegateCommand AnnulerReportCommand { get; private set; } = null!;

        /// <summary>
        /// Restores only lines found by product id whose quantity is still zero. A quantity retyped
        /// after the postponement is kept. When product ids repeat, only the first matching line is
        /// restored.
        /// </summary>
        private void AnnulerReport()
        {
            foreach (var (pid, _, qte, saisie) in _dernierReport)
            {
                var l = Lignes.FirstOrDefault(x => x.ProduitId == pid);
                if (l != null && l.QteCommandee == 0)
                {
                    l.QteCommandee = qte;
                    l.QteSaisie = saisie;
                }
            }
            _dernierReport = new List<(Guid, string, decimal, bool)>();
            RecomputeTotals();
            VersionLignes++;
            RaiseReport();
        }

        /// <summary>Oublie le bandeau de report.</summary>
        private void OublierReport()
        {
            // Clears the snapshot without restoring quantities, so the undo is no longer possible.
            if (_dernierReport.Count == 0) return;
            _dernierReport = new List<(Guid, string, decimal, bool)>();
            RaiseReport();
        }

        /// <summary>
        /// Every property that depends on the snapshot or on the selection is notified together,
        /// including the budget instructions that re-run the selection.
        /// </summary>
        private void RaiseReport()
        {
            RaisePropertyChanged(nameof(ReportInfo));
            RaisePropertyChanged(nameof(PeutAnnulerReport));
            RaisePropertyChanged(nameof(PeutReporter));
            RaisePropertyChanged(nameof(ConsigneBudget));
            RaisePropertyChanged(nameof(ConsigneBudgetCourte));
        }

        /// <summary>Consigne détaillée pour tenir le budget du jour : quoi reporter, et les francos qu'on y perdrait.</summary>
        public string? ConsigneBudget
        {
            get
            {
                // reste is what the day would still total after postponing. If it stays above the
                // budget, the text says postponing is not enough and gives the remaining excess.
                // Any franco warnings are appended either way. With nothing safe to postpone, the
                // fallback text depends on FrancoNonAtteint.
                if (!BudgetDepasse)
                    return null;
                var aReporter = LignesAReporter();
                if (aReporter.Count > 0 && _budgetJour is decimal b)
                {
                    var c = CultureInfo.CurrentCulture;
                    var reste = TotalJournee - aReporter.Sum(l => l.MontantLigne);
                    var noms = string.Join(", ", aReporter.Select(l => $"{l.NomProduit} ({l.MontantLigne.ToString("N0", c)})"));
                    var francos = FrancosCassesPar(aReporter);
                    var attention = francos.Count == 0
                        ? ""
                        : $" Attention : {string.Join(" ; ", francos)} — transport à payer, ou budget à relever.";
                    var consigne = reste > b
                        ? $"Reporter {noms} ne suffit pas (il resterait {(reste - b).ToString("N0", c)} DA de trop) : le reste est urgent — relever le budget, ou accepter."
                        : $"Pour tenir le budget : reporter {noms} — les lignes urgentes et les instances restent.";
                    return consigne + attention;
                }
                return FrancoNonAtteint
                    ? "Franco manqué aussi (les deux ne tiennent pas) : retirer une ligne peu urgente — pas une instance —, accepter le transport ou relever le budget."
                    : "Pour tenir le budget : retirer une ligne peu urgente — pas une instance — ou relever le budget.";
            }
        }

        /// <summary>Version courte de la consigne budget, pour le bandeau.</summary>
        public string? ConsigneBudgetCourte
        {
            get
            {
                if (!BudgetDepasse)
                    return null;
                var c = CultureInfo.CurrentCulture;
                var aReporter = LignesAReporter();
                // Only the first franco message is used. Its first word is the start of the
                // wholesaler's name, because each message begins with NomDe. The "s'éloignerait"
                // wording tells the two message kinds apart.
                var francoCasse = aReporter.Count > 0 ? FrancosCassesPar(aReporter).FirstOrDefault() : null;
                var suffixe = francoCasse == null
                    ? ""
                    : " · franco " + PremierMot(francoCasse) + (francoCasse.Contains("s'éloignerait", StringComparison.Ordinal) ? " encore plus loin" : " perdu");
                var entete = _budgetJour is decimal budget
                    ? $"Budget dépassé de {(TotalJournee - budget).ToString("N0", c)} DA"
                    : "Budget dépassé";
                if (aReporter.Count == 0 || _budgetJour is not decimal b)
                    return entete + " : rien à reporter sans risque — retirer une ligne ou relever le budget";
                var reste = TotalJournee - aReporter.Sum(l => l.MontantLigne);
                // More than two lines are summarised as a count and a sum. One or two are listed
                // by the first word of the product name. Example: "Doliprane (3 000)".
                var quoi = aReporter.Count > 2
                    ? $"{aReporter.Count} lignes ({aReporter.Sum(l => l.MontantLigne).ToString("N0", c)} DA)"
                    : string.Join(", ", aReporter.Select(l => $"{PremierMot(l.NomProduit)} ({l.MontantLigne.ToString("N0", c)})"));
                return reste > b
                    ? $"{entete} : reporter {quoi} — il resterait {(reste - b).ToString("N0", c)} DA de trop{suffixe}"
                    : $"{entete} : reporter {quoi} suffit{suffixe}";
            }
        }

        /// <summary>
        /// Returns "?" for a null or blank name. A name with no space, or one starting with a
        /// space, is returned whole. Example: "Doliprane 500mg" gives "Doliprane".
        /// </summary>
        private static string PremierMot(string nom)
        {
            if (string.IsNullOrWhiteSpace(nom))
                return "?";
            var espace = nom.IndexOf(' ');
            return espace <= 0 ? nom : nom.Substring(0, espace);
        }

        /// <summary>Budget restant (ou dépassé) sur ce bon, et sur la journée quand elle va au-delà du bon.</summary>
        public string? BudgetAppelInfo
        {
            // The first part compares TotalAppelEtJournee with the budget. The day part is added
            // only when TotalJournee is larger than that combined total. Example: budget 100000,
            // combined 90000, day 110000 gives "reste 10 000" then "journée : dépassé de 10 000".
            get
            {
                if (_budgetJour is not decimal b) return null;
                var c = CultureInfo.CurrentCulture;
                var ensemble = TotalAppelEtJournee;
                var logique = ensemble <= b
                    ? $"Budget ce bon : reste {(b - ensemble).ToString("N0", c)} DA"
                    : $"Budget ce bon : dépassé de {(ensemble - b).ToString("N0", c)} DA";
                var journee = TotalJournee > ensemble
                    ? (TotalJournee > b
                        ? $" · journée : dépassé de {(TotalJournee - b).ToString("N0", c)}"
                        : $" · journée : reste {(b - TotalJournee).ToString("N0", c)}")
                    : "";
                return logique + journee;
            }
        }

        /// <summary>Résumé court sur le bouton Options ▾ : le pharmacien voit d'un coup d'œil le mode actif sans ouvrir le volet.</summary>
        public string? ResumeOptionsCalcul
        {
            get
            {
                // The flux-tendu label needs five conditions: no season anticipation, no tier
                // signals, exact rounding, zero seasonal stock days and a 2-day horizon. Otherwise
                // the active options are listed, and "standard" is shown when none are on.
                if (!_anticiperSaison && !_signalerPaliers && _arrondiJuste && _joursStockSaison == 0 && _horizonChoisi == 2)
                    return "⚙ Calcul : flux tendu (2 j) ▾";
                var parties = new List<string>();
                if (_deduireEquivalents) parties.Add("molécule");
                if (_anticiperSaison) parties.Add("saison");
                if (_signalerPaliers) parties.Add("paliers UG");
                if (_arrondiJuste) parties.Add("au plus juste");
                return "⚙ Calcul : " + (parties.Count == 0 ? "standard" : string.Join(" · ", parties)) + " ▾";
            }
        }

        /// <summary>Délai de constitution du stock avant le pic saisonnier. Mémorisé (poste uniquement).</summary>
        public int JoursAvantPic
        {
            // The value is kept in the static CommandeRepository setting, so it is shared rather
            // than held by this view model.
            get => CommandeRepository.DelaiConstitutionSaisonJours;
            set
            {
                // Zero, negative and unchanged values are ignored without notification.
                if (value <= 0 || value == CommandeRepository.DelaiConstitutionSaisonJours) return;
                CommandeRepository.DelaiConstitutionSaisonJours = value;
                RaisePropertyChanged(nameof(JoursAvantPic));
                if (MemorisationPoste)
                {
                    try
                    {
                        // A load or save failure leaves the value unsaved and raises nothing.
                        var s = DalvoNo.Setup.SettingsService.Load();
                        s.CentraleJoursAvantPic = value;
                        DalvoNo.Setup.SettingsService.Save(s);
                    }
                    catch { }
                }
                // While several options are applied together, the reload is left to the caller.
                // Otherwise suggestions are reloaded asynchronously outside call mode when lines
                // exist, or recalculated in place.
                if (_suspendreRechargement) return;
                if (!IsModeAppel && Lignes.Count > 0)
                    LoadSuggestionsAsync();
                else
                    RecalculerSuggestions(Lignes.ToList());
            }
        }

        /// <summary>Jours de stock à constituer avant le pic pour les produits saisonniers du bon.</summary>
        public int JoursStockSaison
        {
            get => _joursStockSaison;
            set
            {
                // Negative input is clamped to 0. The stored value is persisted before any reload.
                if (!SetProperty(ref _joursStockSaison, Math.Max(0, value))) return;
                MemoriserJoursStockSaison();
                if (_suspendreRechargement) return;
                // A full reload happens only when season anticipation is on, since that is when
                // the stock days change suggestions.
                if (_anticiperSaison && !IsModeAppel && Lignes.Count > 0)
                    LoadSuggestionsAsync();
                else
                    RecalculerSuggestions(Lignes.ToList());
            }
        }

        /// <summary>Jours de stock saison mémorisés (15 par défaut) ; restaure aussi le délai avant le pic. Poste uniquement.</summary>
        private static int LireJoursStockSaison()
        {
            // Besides returning the stock days, this also restores a saved positive delay before
            // the peak into CommandeRepository. Without workstation memory, or on any failure, it
            // returns 15.
            if (!MemorisationPoste) return 15;
            try
            {
                var s = DalvoNo.Setup.SettingsService.Load();
                if (s.CentraleJoursAvantPic is { } j && j > 0)
                    CommandeRepository.DelaiConstitutionSaisonJours = j;
                return s.CentraleJoursStockSaison ?? 15;
            }
            catch
            {
                return 15;
            }
        }

        private void MemoriserJoursStockSaison()
        {
            // Rewrites the whole loaded settings object with only this field changed.
            if (!MemorisationPoste) return;
            try
            {
                var s = DalvoNo.Setup.SettingsService.Load();
                s.CentraleJoursStockSaison = _joursStockSaison;
                DalvoNo.Setup.SettingsService.Save(s);
            }
            catch { /* réglage non persisté */ }
        }

        /// <summary>Tout commander chez un seul grossiste plutôt que ligne par ligne. Mémorisé (poste uniquement).</summary>
        public bool UnSeulGrossiste
        {
            get => _unSeulGrossiste;
            set
            {
                // Every line is switched to the new mode, and ruptures elsewhere are flagged only
                // in split mode. Turning the mode on also moves the lines to one wholesaler, and
                // the split command's availability is refreshed.
                if (!SetProperty(ref _unSeulGrossiste, value)) return;
                foreach (var l in Lignes)
                {
                    l.SignalerRupturesAilleurs = !value;
                    l.UnSeulGrossiste = value;
                }
                if (value)
                    ToutChezLeGrossiste();
                RepartirAuMoinsCherCommand?.RaiseCanExecuteChanged();
                MemoriserProfil();
            }
        }

        /// <summary>Flux tendu : sans anticipation de saison, arrondi au plus juste, horizon de 2 jours.</summary>
        public bool EstFluxTendu
            => !_anticiperSaison && _arrondiJuste && _horizonChoisi == 2;

        /// <summary>
        /// Setting _suspendreRechargement stops each setter from reloading, so only one Recharger
        /// call happens at the end. The finally clears the flag even if a setter throws.
        /// HorizonsCouverture must contain a 2-day entry, or First throws.
        /// </summary>
        internal void AppliquerFluxTendu()
        {
            _suspendreRechargement = true;
            try
            {
                AnticiperSaison = false;
                SignalerPaliers = false;
                ArrondiJuste = true;
                JoursStockSaison = 0;
                HorizonChoisi = HorizonsCouverture.First(h => h.Jours == 2);
            }
            finally
            {
                _suspendreRechargement = false;
            }
            Recharger();
        }

        /// <summary>
        /// Asynchronous reload outside call mode when lines exist. Otherwise a synchronous
        /// recalculation of the current lines.
        /// </summary>
        private void Recharger()
        {
            if (!IsModeAppel && Lignes.Count > 0)
                LoadSuggestionsAsync();
            else
                RecalculerSuggestions(Lignes.ToList());
        }

        /// <summary>Défauts de tous les réglages d'un coup.</summary>
        internal void AppliquerStandard()
        {
            // Same suspend-then-reload pattern as the flux-tendu preset. It uses the first entry
            // of HorizonsCouverture as the default horizon.
            _suspendreRechargement = true;
            try
            {
                AnticiperSaison = true;
                ArrondiJuste = false;
                SignalerPaliers = true;
                JoursStockSaison = 15;
                HorizonChoisi = HorizonsCouverture[0];
            }
            finally
            {
                _suspendreRechargement = false;
            }
            Recharger();
        }

        public DelegateCommand FluxTenduCommand { get; private set; } = null!;

        public DelegateCommand StandardCommand { get; private set; } = null!;

        /// <summary>Le profil du poste est mémorisé ; à défaut, répartition entre grossistes.</summary>
        private static bool LireProfil()
        {
            // Gives false, meaning the order is split between wholesalers, when workstation memory
            // is off or loading fails.
            if (!MemorisationPoste) return false;
            try { return DalvoNo.Setup.SettingsService.Load().CentraleUnSeulGrossiste; }
            catch { return false; }
        }

        /// <summary>Mémorise le profil du poste, sans toucher au reste de la configuration. Poste uniquement.</summary>
        private void MemoriserProfil()
        {
            if (!MemorisationPoste) return;
            try
            {
                var s = DalvoNo.Setup.SettingsService.Load();
                s.CentraleUnSeulGrossiste = _unSeulGrossiste;
                DalvoNo.Setup.SettingsService.Save(s);
            }
            catch { /* profil non persisté */ }
        }

        /// <summary>Commander au plus juste de la couverture plutôt qu'au conditionnement entier. Mémorisé (poste uniquement).</summary>
        public bool ArrondiJuste
        {
            get => _arrondiJuste;
            set
            {
                // This setter does not check _suspendreRechargement, so it recalculates at once,
                // even inside a preset.
                if (!SetProperty(ref _arrondiJuste, value)) return;
                RaisePropertyChanged(nameof(ResumeOptionsCalcul));
                MemoriserBudgetEtArrondi();
                RecalculerSuggestions(Lignes.ToList());
            }
        }

        /// <summary>Budget/jour et arrondi sont mémorisés sur le poste : le pharmacien ne les refrappe pas à chaque ouverture.</summary>
        private static (decimal? Budget, bool Arrondi) LireBudgetEtArrondi()
        {
            // Gives no budget and non-exact rounding when memory is off or loading fails.
            if (!MemorisationPoste) return (null, false);
            try
            {
                var s = DalvoNo.Setup.SettingsService.Load();
                return (s.CentraleBudgetJour, s.CentraleArrondiJuste);
            }
            catch { return (null, false); }
        }

        /// <summary>
        /// Budget and rounding are always saved together, so changing either one also rewrites the
        /// other with its current value.
        /// </summary>
        private void MemoriserBudgetEtArrondi()
        {
            if (!MemorisationPoste) return;
            try
            {
                var s = DalvoNo.Setup.SettingsService.Load();
                s.CentraleBudgetJour = _budgetJour;
                s.CentraleArrondiJuste = _arrondiJuste;
                DalvoNo.Setup.SettingsService.Save(s);
            }
            catch { /* budget non persisté — l'utilisateur le ressaisit */ }
        }

        /// <summary>Annonce impossible : le message remonte dans le bandeau, sans planter.</summary>
        internal void SignalerErreurAnnonce(Guid produitId, string message)
        {
            // Messages are keyed by product, so a later error for the same product replaces the
            // earlier one.
            void Appliquer()
            {
                _erreursAnnonce[produitId] = message;
                RaisePropertyChanged(nameof(ErreurAnnonce));
            }

            // Called from a worker thread, the update is run on the UI thread so the change
            // notification reaches the bindings. With no application dispatcher, or when already
            // on the UI thread, it runs inline.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke(Appliquer);
            else
                Appliquer();
        }

        /// <summary>Messages d'annonce impossible, un par produit.</summary>
        public string? ErreurAnnonce => _erreursAnnonce.Count == 0 ? null : string.Join("\n", _erreursAnnonce.Values);

        /// <summary>Erreur d'enregistrement, une par sujet, remontée dans le bandeau.</summary>
        internal void SignalerErreur(string sujet, string message)
        {
            // Same thread handling as for announcement errors. One message is kept per subject,
            // and the latest wins.
            void Appliquer()
            {
                _erreurs[sujet] = message;
                RaisePropertyChanged(nameof(ErreurEnregistrement));
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke(Appliquer);
            else
                Appliquer();
        }

        /// <summary>Erreurs d'enregistrement en cours, une ligne par sujet.</summary>
        public string? ErreurEnregistrement => _erreurs.Count == 0 ? null : string.Join("\n", _erreurs.Values);

        /// <summary>Produits attendus par des instances que ce bon ne couvre pas (ligne non retenue ou quantité insuffisante).</summary>
        public string? InstancesNonCouvertesInfo
        {
            get
            {
                // A line is listed when it has instances and is either not retained or falls short
                // of them. Example: 5 instances, 3 ordered and 1 free unit expected gives 4 < 5,
                // so it is listed. Only the first three names are shown, followed by an ellipsis.
                var sans = Lignes.Where(l => l.QteInstances > 0
                                             && (!EstRetenue(l) || l.QteCommandee + l.UgAttendues < l.QteInstances))
                    .Select(l => l.NomProduit).ToList();
                return sans.Count == 0
                    ? null
                    : $"⚠ {sans.Count} produit(s) attendu(s) par des instances non couvert(s) par ce bon : {string.Join(", ", sans.Take(3))}{(sans.Count > 3 ? "…" : "")}";
            }
        }

        /// <summary>Lignes hors du bon pour rupture connue chez leur grossiste.</summary>
        public string? BloqueesInfo
        {
            get
            {
                // Only lines that still have a quantity and are blocked are counted. The advice
                // depends on whether the workstation orders from a single wholesaler.
                var nb = Lignes.Count(l => l.QteCommandee > 0 && EstBloquee(l));
                if (nb == 0)
                    return null;
                return _unSeulGrossiste
                    ? $"{nb} ligne(s) hors du bon : rupture connue chez votre grossiste — attendre, ou « Commander chez » un autre au volet du produit."
                    : $"{nb} ligne(s) hors du bon : rupture connue chez leur grossiste — « Répartir au moins cher » ou « Commander chez lui ».";
            }
        }

        public string? PaliersProchesInfo
        {
            get
            {
                // Hidden while the budget is exceeded. The cost of reaching each nearby tier is
                // (next tier − ordered) × tariff price × discount factor, rounded per line.
                // Example: tier 10, ordered 8, price 200, factor 0.9 gives 360. The message counts
                // one extra free unit per line.
                if (BudgetDepasse)
                    return null;
                var dispo = Lignes.Where(l => EstRetenue(l) && l.PalierUgProche && l.PrixTarif > 0).ToList();
                if (dispo.Count == 0)
                    return null;
                var c = CultureInfo.CurrentCulture;
                var cout = dispo.Sum(l => LigneCommandeSet.Arrondi((l.PalierUgSuivant!.Value - l.QteCommandee) * l.PrixTarif * l.FacteurRemisePiece));
                return $"{dispo.Count} palier(s) d'UG proche(s) : +{dispo.Count} gratuite(s) pour +{cout.ToString("N2", c)} DA";
            }
        }

        /// <summary>
        /// The command is created on first read and then reused.
        /// </summary>
        public DelegateCommand PasserTousPaliersCommand
            => _passerTousPaliers ??= new DelegateCommand(PasserTousPaliers);
    }
}
