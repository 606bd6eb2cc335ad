/*
 * Plain data holder with no logic, where every property is nullable and settable. DateNais is kept
 * as text while DateDebut, DateFin, DateFinMut and DateFinDroit are DateOnly, so nothing here
 * parses or checks dates.
 */
namespace DalvoNo.Modules.CHIFA.Models
{
    using System;

    public partial class AttestationMc
    {
        public string? NumAssure { get; set; }

        public string? RangAd { get; set; }

        public string? Nom { get; set; }

        public string? Prenom { get; set; }

        public string? DateNais { get; set; }

        public int? Taux { get; set; }

        public string? CodeCentre { get; set; }

        public DateOnly? DateDebut { get; set; }

        public DateOnly? DateFin { get; set; }

        public string? CodeMut { get; set; }

        public DateOnly? DateFinMut { get; set; }

        public bool? Mc { get; set; }

        public DateOnly? DateFinDroit { get; set; }

        public string? Sexe { get; set; }
    }
}
