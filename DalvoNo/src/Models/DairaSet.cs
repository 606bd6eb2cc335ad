/*
 * Bindable entity for a daira, with a name and a WilayaId link; the Wilaya navigation is a plain
 * auto-property, so assigning it raises no change notification.
 */
using DalvoNo.Core.Abstractions;
using Prism.Mvvm;

namespace DalvoNo.Models
{
    public class DairaSet : BindableBase, IPKable<int>
    {
        private int id;
        private string nom;
        private int wilayaId;

        public int Id
        { get => id; set => SetProperty(ref id, value); }
        public string Nom { get => nom; set => SetProperty(ref nom, value); }
        public int WilayaId { get => wilayaId; set => SetProperty(ref wilayaId, value); }
        public WilayaSet Wilaya { get; set; }

    }
}
