/*
 * Records one payment to a supplier: the supplier, payment and cashing dates, amount, payment mode
 * with its reference and notes, an optional bank account and the employee who made it. Two
 * computed, unmapped properties give display text: the employee's name or "Admin", and a label for
 * the mode, where VirementCompteACompte, VirementParTraite, Cash and Cheque get fixed labels and
 * any other value falls back to its enum name. Stored properties notify through SetProperty.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models
{
    /// <summary>
    /// Règlement d'une facture fournisseur.
    /// DateEncaissement = DatePaiement par défaut (encaissement = paiement).
    /// </summary>
    public class PaiementFournisseurSet : BindableBase, IPKable, IPKable<int>, IEmployeTracable
    {
        private int _id;
        private int? _employeSetId;
        private EmployeSet? _employeSet;

        /// <summary>
        /// FournisseurId is a Guid, unlike the int keys used for the employee and the account; the
        /// ForeignKey attribute binds Fournisseur to it.
        /// </summary>
        private Guid _fournisseurId;
        private FournisseurSet? _fournisseur;

        /// <summary>
        /// Both dates start at DateTime.Today when the object is built and are set independently,
        /// so changing DatePaiement later leaves DateEncaissement as it was.
        /// </summary>
        private System.DateTime _datePaiement = System.DateTime.Today;
        private System.DateTime _dateEncaissement = System.DateTime.Today;
        private decimal _montant;
        private ModePaiement _modePaiement;
        private string? _referencePaiement;
        private string? _notes;
        /// <summary>
        /// Both the account key and its navigation are nullable, so a payment may have no bank
        /// account at all.
        /// </summary>
        private int? _compteId;
        private CompteSet? _compte;

        public int Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public int? EmployeSetId
        {
            get => _employeSetId;
            set => SetProperty(ref _employeSetId, value);
        }

        public virtual EmployeSet? EmployeSet
        {
            get => _employeSet;
            set => SetProperty(ref _employeSet, value);
        }

        /// <summary>
        /// Not stored; with no employee loaded it shows "Admin", otherwise the name and first name
        /// joined by a space and trimmed, so Nom "X" with a null Prenom gives "X".
        /// </summary>
        [NotMapped]
        public string EmployeAffichage => EmployeSet != null
            ? $"{EmployeSet.Nom} {EmployeSet.Prenom}".Trim()
            : "Admin";

        /// <summary>Fournisseur créancier.</summary>
        public Guid FournisseurId
        {
            get => _fournisseurId;
            set => SetProperty(ref _fournisseurId, value);
        }

        [ForeignKey(nameof(FournisseurId))]
        public virtual FournisseurSet? Fournisseur
        {
            get => _fournisseur;
            set => SetProperty(ref _fournisseur, value);
        }

        /// <summary>Date du paiement (effectif).</summary>
        [SearchUI]
        public System.DateTime DatePaiement
        {
            get => _datePaiement;
            set => SetProperty(ref _datePaiement, value);
        }

        /// <summary>Date d'encaissement (DateEncaissement) — défaut = date du jour.</summary>
        public System.DateTime DateEncaissement
        {
            get => _dateEncaissement;
            set => SetProperty(ref _dateEncaissement, value);
        }

        /// <summary>Montant réglé (DA).</summary>
        public decimal Montant
        {
            get => _montant;
            set => SetProperty(ref _montant, value);
        }

        [SearchUI]
        public ModePaiement ModePaiement
        {
            get => _modePaiement;
            set => SetProperty(ref _modePaiement, value);
        }

        public string? ReferencePaiement
        {
            get => _referencePaiement;
            set => SetProperty(ref _referencePaiement, value);
        }

        public string? Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        /// <summary>FK compte bancaire pour virement C/C ou traite.</summary>
        public int? CompteId
        {
            get => _compteId;
            set => SetProperty(ref _compteId, value);
        }

        /// <summary>Navigation vers le compte bancaire donneur d'ordre.</summary>
        [ForeignKey(nameof(CompteId))]
        public CompteSet? Compte
        {
            get => _compte;
            set => SetProperty(ref _compte, value);
        }

        /// <summary>Alias métier du mode de paiement pour l'affichage UI.</summary>
        [NotMapped]
        public string ModePaiementLabel => ModePaiement switch
        {
            ModePaiement.VirementCompteACompte => "Virement C/C",
            ModePaiement.VirementParTraite => "Traite",
            ModePaiement.Cash => "Espèces",
            ModePaiement.Cheque => "Chèque",
            _ => ModePaiement.ToString()
        };
    }
}
