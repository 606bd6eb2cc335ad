/*
 * Holds one employee's payslip for a month and passes each property change to a shared
 * FichePaieUpdater. Values set through the SetProperty-backed properties reach the overridden
 * OnPropertyChanged, which first notifies listeners and then calls the updater with this object
 * and the property name. The key, navigation and name properties are auto-properties, so setting
 * them neither notifies nor reaches the updater.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Employes.Updaters;

namespace DalvoNo.Models
{
    public class FichePaieSet : BindableBase, IPKable, IPKable<int>
    {
        private int id;

        public int Id
        {
            get => id;
            set => SetProperty(ref id, value);
        }

        // Relation avec Employe
        public int EmployeSetId { get; set; }
        public virtual EmployeSet EmployeSet { get; set; }

        // Période
        [SearchUI("Mois")]
        public int Mois
        {
            get => mois;
            set => SetProperty(ref mois, value);
        }

        [SearchUI("Année")]
        public int Annee
        {
            get => annee;
            set => SetProperty(ref annee, value);
        }

        // Champs calculés
        public decimal SalaireDeBase
        {
            get => salaireDeBase;
            set => SetProperty(ref salaireDeBase, value);
        }

        /// <summary>
        /// The overtime counts are whole numbers, while HeuresSup is a decimal amount; this class
        /// does no conversion between them.
        /// </summary>
        public int NbrHeuresSup50
        {
            get => nbrHeuresSup50;
            set => SetProperty(ref nbrHeuresSup50, value);
        }

        public int NbrHeuresSup75
        {
            get => nbrHeuresSup75;
            set => SetProperty(ref nbrHeuresSup75, value);
        }

        public decimal HeuresSup
        {
            get => heuresSup;
            set => SetProperty(ref heuresSup, value);
        }

        public decimal PrimeRisque
        {
            get => primeRisque;
            set => SetProperty(ref primeRisque, value);
        }

        public decimal PrimeCaisse
        {
            get => primeCaisse;
            set => SetProperty(ref primeCaisse, value);
        }

        public decimal PrimePanier
        {
            get => primePanier;
            set => SetProperty(ref primePanier, value);
        }

        public decimal PrimeTransport
        {
            get => primeTransport;
            set => SetProperty(ref primeTransport, value);
        }

        public decimal RetenueAbsence
        {
            get => retenueAbsence;
            set => SetProperty(ref retenueAbsence, value);
        }

        public decimal Avance
        {
            get => avance;
            set => SetProperty(ref avance, value);
        }

        public decimal SalaireBrut
        {
            get => salaireBrut;
            set => SetProperty(ref salaireBrut, value);
        }

        public decimal RetenueSS
        {
            get => retenueSS;
            set => SetProperty(ref retenueSS, value);
        }

        public decimal Irg
        {
            get => irg;
            set => SetProperty(ref irg, value);
        }

        [SearchUI("Salaire Net")]
        public decimal SalaireNet
        {
            get => salaireNet;
            set => SetProperty(ref salaireNet, value);
        }

        // Propriétés non mappées
        [NotMapped] public string EmployeNom { get; internal set; }

        /// <summary>
        /// These display names are not stored, raise no notification and can be set only from
        /// within this assembly.
        /// </summary>
        [NotMapped] public string EmployePrenom { get; internal set; }

        [NotMapped] public string EmployeNomComplet { get; internal set; }
        

        /// <summary>
        /// base.OnPropertyChanged runs first, so listeners see the change before the updater does.
        /// PropertyName is passed unchanged, even when null or empty. Any property the updater sets
        /// through these setters re-enters this override.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);
            _updater.Update(this, args.PropertyName);
        }

        /// <summary>
        /// Because this field is static, every FichePaieSet shares the same updater instance.
        /// </summary>
        readonly static FichePaieUpdater _updater = new FichePaieUpdater();
        private decimal salaireDeBase;
        private int nbrHeuresSup50;
        private int nbrHeuresSup75;
        private decimal heuresSup;
        private decimal primeRisque;
        private decimal primeCaisse;
        private decimal primePanier;
        private decimal primeTransport;
        private decimal retenueAbsence;
        private decimal avance;
        private decimal salaireBrut;
        private decimal retenueSS;
        private decimal irg;
        private decimal salaireNet;
        /// <summary>
        /// A new payslip starts on the current local month and year. No check limits Mois to 1–12
        /// or Annee to any range.
        /// </summary>
        private int mois = DateTime.Now.Month;
        private int annee = DateTime.Now.Year;
    }
}
