using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
{
    /// <summary>Horizon proposé en jours, avec son libellé affiché.</summary>
    public sealed record HorizonOption(int? Jours, string Libelle)
    {
        public override string ToString() => Libelle;
    }

    /// <summary>État et progression d'un bon par grossiste (franco de commande). ÉVOLUTION (2026-05).</summary>
    public sealed class FrancoBon : BindableBase
    {
        private readonly Action<Guid, decimal> _enregistrer;
        private bool _fluxTendu;
        private decimal _montant;
        private decimal? _franco;
        private CommandeRepository.CompteGrossiste _compte;

        public FrancoBon(Guid fournisseurId, string nom, Action<Guid, decimal> enregistrer,
            Action<Guid> completer = null)
        {
            FournisseurId = fournisseurId;
            Nom = nom;
            _enregistrer = enregistrer;
            // The command always runs, but does nothing when no completer callback was given.
            CompleterCommand = new DelegateCommand(() => completer?.Invoke(FournisseurId));
        }

        public DelegateCommand CompleterCommand { get; }

        /// <summary>ÉVOLUTION : complétion proposée seulement hors flux tendu.</summary>
        public bool PeutCompleterAffiche => PeutCompleter && !_fluxTendu;

        /// <summary>Flux tendu appliqué à ce bon : masque la proposition de complétion.</summary>
        public bool FluxTendu
        {
            get => _fluxTendu;
            // Only PeutCompleterAffiche depends on this flag, so a full RaiseTout is not needed
            // here.
            set { if (SetProperty(ref _fluxTendu, value)) RaisePropertyChanged(nameof(PeutCompleterAffiche)); }
        }
        public Guid FournisseurId { get; }
        public string Nom { get; }

        public decimal Montant
        {
            get => _montant;
            // Every display property depends on the amount, so all of them are raised together.
            set { if (SetProperty(ref _montant, value)) RaiseTout(); }
        }

        public decimal? Franco
        {
            get => _franco;
            set
            {
                // Any zero or negative value is stored as null, so a cleared or zero franco makes
                // the bon "unknown" rather than a threshold of 0.
                decimal? v = value is > 0 ? value : null;
                if (!SetProperty(ref _franco, v)) return;
                // Persists through the callback whenever the stored value changes; a cleared
                // franco is passed on as 0, not null.
                _enregistrer?.Invoke(FournisseurId, v.GetValueOrDefault());
                RaiseTout();
            }
        }

        /// <summary>Franco posé sans persistance. ÉVOLUTION (2026-05).
        /// <para>Contrairement au setter de <see cref="Franco"/>, n'enregistre rien dans la table
        /// des francos manuels.</para></summary>
        internal void PoserFranco(decimal? v)
        {
            // Used when the threshold comes from elsewhere, so no save callback runs; otherwise
            // loading a value would write it straight back.
            if (SetProperty(ref _franco, v)) RaiseTout();
        }

        /// <summary>Compte portail du grossiste. ÉVOLUTION (2026-05).</summary>
        internal CommandeRepository.CompteGrossiste Compte
        {
            get => _compte;
            // No equality check, so every assignment, even of the same instance, raises all
            // dependent properties.
            set { _compte = value; RaiseTout(); }
        }

        /// <summary>Seuil connu et pas encore atteint.</summary>
        public bool PeutCompleter => Connu && !Atteint;

        public bool Connu => _franco is > 0;
        /// <summary>
        /// An unknown franco counts as reached, so PeutCompleter stays false and no completion is
        /// offered without a threshold.
        /// </summary>
        public bool Atteint => !Connu || _montant >= _franco.Value;

        private static CultureInfo C => CultureInfo.CurrentCulture;

        /// <summary>« 1 200,00 DA · manque 300,00 » / « · franco ✓ ». ÉVOLUTION (2026-05).</summary>
        public string Etat => !Connu ? $"{_montant.ToString("N2", C)} DA"
            : Atteint ? $"{_montant.ToString("N2", C)} DA · franco ✓"
            : $"{_montant.ToString("N2", C)} DA · manque {(_franco.Value - _montant).ToString("N2", C)}";

        /// <summary>Dette du grossiste + contexte de paiement, d'après le portail : solde dû,
        /// bons ouverts, dette après ce bon, prochaine échéance (en « ÉCHU » quand des factures
        /// sont dépassées) et date de paiement estimée d'après le délai de règlement.</summary>
        public string Compte_Texte
        {
            get
            {
                if (_compte == null) return null;
                var t = "Dû " + _compte.Solde.ToString("N2", C);
                if (_compte.BonsEnCours > 0)
                    t += " + ouverts " + _compte.BonsEnCours.ToString("N2", C);
                // Example: Solde 1 000, BonsEnCours 500, Montant 200 gives "Dû 1 000,00 + ouverts
                // 500,00 → 1 700,00".
                t += " → " + DetteApres.ToString("N2", C);
                t += _compte.ProchaineEcheance is { } e
                    ? (_compte.ADesFacturesEchues
                        ? $" · ÉCHU {e:dd/MM} ({_compte.MontantEchu.ToString("N0", C)})"
                        : $" · éch. {e:dd/MM}")
                    : " · éch. —";
                // The payment date is counted from today, not from the due date, and is left out
                // when no delay is set.
                if (_compte.DelaiReglementJours > 0)
                    t += $" · à payer ≈ {DateTime.Today.AddDays(_compte.DelaiReglementJours):dd/MM}";
                return t;
            }
        }

        /// <summary>Facture du compte dépassée. ÉVOLUTION (2026-06).</summary>
        public bool Echu => _compte?.ADesFacturesEchues == true && _compte!.Solde > 0;

        /// <summary>Dette sur ce grossiste = solde consigné + bons pas encore portés + le bon
        /// en cours. ÉVOLUTION (2026-06).</summary>
        public decimal DetteApres => (_compte?.Solde ?? 0m) + (_compte?.BonsEnCours ?? 0m) + _montant;

        /// <summary>
        /// Any new computed property built from _montant, _franco or _compte must be added here, or
        /// the view will not refresh it.
        /// </summary>
        private void RaiseTout()
        {
            RaisePropertyChanged(nameof(Etat));
            RaisePropertyChanged(nameof(Connu));
            RaisePropertyChanged(nameof(Atteint));
            RaisePropertyChanged(nameof(PeutCompleter));
            RaisePropertyChanged(nameof(PeutCompleterAffiche));
            RaisePropertyChanged(nameof(Compte_Texte));
            RaisePropertyChanged(nameof(Echu));
            RaisePropertyChanged(nameof(DetteApres));
        }
    }

    /// <summary>Un point de vérification du bon : gravité, texte court et détail.</summary>
    internal sealed record PointVerif(int Gravite, string Court, string Detail);
}
