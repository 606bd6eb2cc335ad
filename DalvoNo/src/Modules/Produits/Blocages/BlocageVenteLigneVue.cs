using System;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Produits.Blocages
{
    /// <summary>Ligne du tableau des blocages, avec ce qu'il en reste en stock libre.</summary>
    public sealed class BlocageVenteLigneVue : IPKable, IPKable<int>
    {
        private readonly BlocageVenteLigne _l;

        /// <summary>
        /// Wraps the loaded line without copying it; every property reads straight through.
        /// </summary>
        public BlocageVenteLigneVue(BlocageVenteLigne l) => _l = l;

        /// <summary>
        /// The setter does nothing: IPKable requires one, but a row's identity never changes from
        /// the grid.
        /// </summary>
        public int Id { get => _l.Id; set { } }

        public bool SurLot => _l.SurLot;
        public string Niveau => _l.Niveau;
        public string Produit => _l.Produit;
        public string CodeBarre => _l.CodeBarre;
        public string Lot => _l.Lot;
        public string Etat => _l.Etat;
        public decimal Stock => _l.Stock;

        /// <summary>Ce qu'il reste vendable avant l'atteinte du seuil ; 0 à blocage total.</summary>
        public decimal Disponible => _l.Disponible;

        public bool Bloque => _l.Bloque;
        public string Motif => _l.Motif;
        public DateTime CreeLe => _l.CreeLe;
        public DateTime? ModifieLe => _l.ModifieLe;
    }
}
