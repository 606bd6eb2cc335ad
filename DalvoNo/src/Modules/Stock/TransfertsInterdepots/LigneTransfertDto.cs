using Prism.Mvvm;

namespace DalvoNo.Modules.Stock.TransfertsInterdepots
{
    /// <summary>
    /// Une ligne du transfert en cours de saisie : un lot (ligne d'entrée), la quantité à transférer
    /// et sa valeur au prix de vente. Qte notifie, car cumuler un lot déjà listé ne change que Qte.
    /// </summary>
    public class LigneTransfertDto : BindableBase
    {
        private decimal _qte;

        public int LigneEntreeSetId { get; set; }
        public string NomCommercial { get; set; } = string.Empty;
        public string Lot { get; set; } = string.Empty;
        public DateTime? Expiration { get; set; }
        /// <summary>Stock du lot au moment de l'ajout ; borne la quantité cumulée.</summary>
        public decimal QteDisponible { get; set; }
        public decimal PrixVente { get; set; }

        public decimal Qte
        {
            get => _qte;
            set
            {
                if (SetProperty(ref _qte, value))
                    RaisePropertyChanged(nameof(Valeur));
            }
        }

        public decimal Valeur => Qte * PrixVente;
    }
}
