/*
 * Records one employee leave period, with its type, dates and reason, as a bindable entity.
 * IsAnnuel, EmployeCongesPris and the employee name fields are NotMapped and are not stored.
 * DateDebut defaults to today and DateFin to tomorrow, so a new instance spans two days by
 * NombreDeJours.
 */
using Prism.Mvvm;
using System.ComponentModel.DataAnnotations.Schema;
using DalvoNo.Core.Abstractions;
using System;

namespace DalvoNo.Models
{
    public class CongeSet : BindableBase, IPKable<int>
    {
        private int employeSetId;
        private DalvoNo.Models.Enums.TypeConge type;
        private decimal employeCongesPris;
        private DateTime dateDebut = DateTime.Today;
        private DateTime dateFin = DateTime.Today.AddDays(1);
        private string motif;

        public int Id { get; set; }

        public int EmployeSetId
        {
            get => employeSetId;
            set => SetProperty(ref employeSetId, value);
        }

        public virtual EmployeSet EmployeSet { get; set; }

        public DalvoNo.Models.Enums.TypeConge Type
        {
            get => type;
            set
            {
                // IsAnnuel is derived from Type and has no field of its own, so its notification
                // is raised here, and only when SetProperty reports a real change.
                if (SetProperty(ref type, value))
                {
                    RaisePropertyChanged(nameof(IsAnnuel));
                }
            }
        }

        [NotMapped]
        public bool IsAnnuel => Type == DalvoNo.Models.Enums.TypeConge.Annuel;

        /// <summary>
        /// NotMapped, so a value set here lives only in memory and is never persisted with the
        /// leave.
        /// </summary>
        [NotMapped]
        public decimal EmployeCongesPris
        {
            get => employeCongesPris;
            set => SetProperty(ref employeCongesPris, value);
        }

        public DateTime DateDebut
        {
            get => dateDebut;
            set => SetProperty(ref dateDebut, value);
        }

        public DateTime DateFin
        {
            get => dateFin;
            set => SetProperty(ref dateFin, value);
        }

        public string Motif
        {
            get => motif;
            set => SetProperty(ref motif, value);
        }

        /// <summary>
        /// Counts both ends: equal dates give 1. Time-of-day parts are truncated by Days. Changing
        /// either date raises no notification for this value.
        /// </summary>
        public int NombreDeJours => (DateFin - DateDebut).Days + 1;

        /// <summary>
        /// Colonnes de l'employé joint — jamais mappées.
        /// </summary>
        [NotMapped]
        public string? EmployeNomComplet { get; internal set; }

        /// <summary>
        /// Same as EmployeNomComplet: the setter is internal, so only code in this assembly fills
        /// these fields.
        /// </summary>
        [NotMapped]
        public string? EmployeNom { get; internal set; }

        [NotMapped]
        public string? EmployePrenom { get; internal set; }
    }
}
