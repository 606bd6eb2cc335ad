/*
 * Plain data for one preparation label; the service sets it as the window's DataContext, and the
 * window renders it through PreparationLabelTemplate.
 */
using System;

namespace DalvoNo.Modules.Core.Printing
{
    public class PreparationLabelData
    {
        public string NomOfficine { get; set; }

        public string NomPharmacien { get; set; }

        public string Adresse { get; set; }

        public string Telephone { get; set; }

        public string CodeBarre { get; set; }

        public string Patient { get; set; }

        public string FormeGalenique { get; set; }

        public DateTime Date { get; set; }

        public DateTime Expiration { get; set; }

        public string Posologie { get; set; }

        public decimal TotalNet { get; set; }
    }
}
