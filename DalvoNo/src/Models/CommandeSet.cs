/*
 * Bindable supplier purchase order keyed by a Guid. It holds header totals (line count, quantity
 * and amount) alongside its LigneCommandeSet lines and the employee who handled it. Date, Statut,
 * TotalMontant and Observation are tagged for the search UI. The totals are stored fields set by
 * callers, and nothing here recomputes them from Lignes, so they can drift from the lines unless
 * they are updated whenever the lines change.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Prism.Mvvm;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models
{
    public class CommandeSet : BindableBase, IPKable<Guid>, IEmployeTracable
    {
        private Guid id;
        public Guid Id { get => id; set => SetProperty(ref id, value); }

        private Guid fournisseurId;
        public Guid FournisseurId { get => fournisseurId; set => SetProperty(ref fournisseurId, value); }

        /// <summary>
        /// Date defaults to the time of construction, and LibelleDocument shows it to the minute.
        /// </summary>
        private DateTime date = DateTime.Now;
        [SearchUI("Date commande")]
        public DateTime Date { get => date; set => SetProperty(ref date, value); }

        private CommandeStatut statut;
        [SearchUI("Statut")]
        public CommandeStatut Statut { get => statut; set => SetProperty(ref statut, value); }

        private int totalLignes;
        public int TotalLignes { get => totalLignes; set => SetProperty(ref totalLignes, value); }

        private decimal totalQte;
        public decimal TotalQte { get => totalQte; set => SetProperty(ref totalQte, value); }

        private decimal totalMontant;
        [SearchUI("Montant total")]
        public decimal TotalMontant { get => totalMontant; set => SetProperty(ref totalMontant, value); }

        private string observation;
        [SearchUI("Observation")]
        public string Observation { get => observation; set => SetProperty(ref observation, value); }

        // FK vers EntreeSet.BonFournisseur validée quand Statut = Validee.
        // Null tant que la commande est en brouillon.
        private Guid? entreeFournisseurId;
        public Guid? EntreeFournisseurId { get => entreeFournisseurId; set => SetProperty(ref entreeFournisseurId, value); }

        private int? employeSetId;
        public int? EmployeSetId { get => employeSetId; set => SetProperty(ref employeSetId, value); }

        private EmployeSet employeSet;
        public virtual EmployeSet EmployeSet { get => employeSet; set => SetProperty(ref employeSet, value); }

        /// <summary>
        /// Lignes starts as an empty ObservableCollection, so a new order can take lines without a
        /// null check.
        /// </summary>
        public virtual ICollection<LigneCommandeSet> Lignes { get; set; } = new ObservableCollection<LigneCommandeSet>();

        private FournisseurSet fournisseur;
        public virtual FournisseurSet Fournisseur { get => fournisseur; set => SetProperty(ref fournisseur, value); }

        /// <summary>
        /// This is not stored. It is filled only by code that assigns it, independently of the
        /// Fournisseur navigation.
        /// </summary>
        private string nomFournisseur;
        [NotMapped]
        public string NomFournisseur { get => nomFournisseur; set => SetProperty(ref nomFournisseur, value); }

        /// <summary>
        /// This is rebuilt from Date on every read, in day/month/year hour:minute format. It raises
        /// no change notification when Date changes.
        /// </summary>
        [NotMapped]
        public string LibelleDocument => $"Bon du {Date:dd/MM/yyyy HH:mm}";
    }
}
