/*
 * Bindable category entity in which Id, Nom and Description raise change notifications.
 */
using DalvoNo.Core.Abstractions;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;

namespace DalvoNo.Models
{
    public class CategorieSet : BindableBase, IPKable<int>
    {
        private int id;

        public int Id
        {
            get => id;
            set => SetProperty(ref id, value);
        }
        private string nom;

        public string Nom
        {
            get => nom;
            set => SetProperty(ref nom, value);
        }
        private string description;

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        /// <summary>
        /// These are the per-category attribute links, each carrying its own order and display
        /// mode. There is no initializer, so this is null on a new instance until it is set.
        /// </summary>
        public virtual ObservableCollection<CategorieAttributSet> CategorieAttributs { get; set; }
    }
}
