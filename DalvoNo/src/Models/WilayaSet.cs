/*
 * Holds a wilaya with its name and its DairaSet collection, and notifies bound views when any
 * property is replaced.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System.Collections.Generic;

namespace DalvoNo.Models
{
    public class WilayaSet : BindableBase, IPKable<int>
    {
        private int id;


        public int Id { get => id; set => SetProperty(ref id, value); }


        private string nom;


        public string Nom { get => nom; set => SetProperty(ref nom, value); }

        /// <summary>
        /// Has no initializer, so DairaSets is null until assigned.
        /// </summary>
        private ICollection<DairaSet> dairaSets;

        public ICollection<DairaSet> DairaSets { get => dairaSets; set => SetProperty(ref dairaSets, value); }
    }
}
