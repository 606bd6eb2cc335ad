/*
 * Keeps an account's id, designation, RIB, description and active flag as bindable properties, and
 * each setter goes through SetProperty, which notifies bound views only when the value actually
 * changes.
 */
using Prism.Mvvm;
using System.ComponentModel;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models
{
    /// <summary>
    /// Bank account. Actif has no initializer, so a new instance starts inactive, unlike ClientSet.
    /// </summary>
    public class CompteSet: BindableBase, IActivable, IPKable<int>
    {
        private int id;
        /// <summary>
        /// No string field has an initializer, so Designation, RIB and Description read as null
        /// until they are set.
        /// </summary>
        private string designation;
        private string rib;
        private string description;
        private bool actif;

        public int Id { get => id; set => SetProperty(ref id, value); }

        public string Designation { get => designation; set => SetProperty(ref designation, value); }

        public string RIB { get => rib; set => SetProperty(ref rib, value); }

        public string Description { get => description; set => SetProperty(ref description, value); }

        public bool Actif { get => actif; set => SetProperty(ref actif, value); }
    }
}
