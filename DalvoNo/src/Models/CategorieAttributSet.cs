/*
 * Bindable join entity that links one category to one attribute, with a position (Order) and a
 * display mode for that pairing. CategorieId and AttributId are the stored keys, and the
 * ForeignKey attributes tie the CategorieSet and AttributSet navigations to them.
 */
using DalvoNo.Core.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;

namespace DalvoNo.Models
{
    public class CategorieAttributSet : BindableBase, IPKable<int>
    {
        private int id;
        public int Id { get => id; set => SetProperty(ref id, value); }

        private int categorieId;
        public int CategorieId { get => categorieId; set => SetProperty(ref categorieId, value); }

        private int attributId;
        public int AttributId { get => attributId; set => SetProperty(ref attributId, value); }

        /// <summary>
        /// Order is a plain int, and nothing here enforces uniqueness or a range within a category.
        /// </summary>
        private int order;
        public int Order { get => order; set => SetProperty(ref order, value); }

        private DisplayMode displayMode;
        public DisplayMode DisplayMode { get => displayMode; set => SetProperty(ref displayMode, value); }

        private CategorieSet categorieSet;
        [ForeignKey("CategorieId")]
        public virtual CategorieSet CategorieSet { get => categorieSet; set => SetProperty(ref categorieSet, value); }

        private AttributSet attributSet;
        [ForeignKey("AttributId")]
        public virtual AttributSet AttributSet { get => attributSet; set => SetProperty(ref attributSet, value); }
    }
}
