/*
 * Bindable entity describing an attribute that categories can carry. Every setter goes through
 * SetProperty so that bound views are notified, and Nom and Description are tagged for the search
 * UI.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System.Collections.Generic;
using Prism.Mvvm;

namespace DalvoNo.Models
{
    public class AttributSet : BindableBase, IPKable<int>
    {
        private int id;
        public int Id { get => id; set => SetProperty(ref id, value); }

        private string nom;
        [SearchUI("Nom attribut")]
        public string Nom { get => nom; set => SetProperty(ref nom, value); }

        private string description;
        [SearchUI("Description")]
        public string Description { get => description; set => SetProperty(ref description, value); }

        private DataType type;
        public DataType Type { get => type; set => SetProperty(ref type, value); }

        private string valeursPossibles;
        public string ValeursPossibles { get => valeursPossibles; set => SetProperty(ref valeursPossibles, value); }

        /// <summary>
        /// This has no initializer, so it is null on a new instance until it is set.
        /// </summary>
        public virtual ICollection<CategorieSet> Categories { get; set; }
    }
}
