/*
 * Bindable advance customer order for one product, with audit fields and computed author labels
 * for display. The customer can be a linked client row (ClientSetId) or only a snapshot name and
 * phone, so the snapshot may exist without a link. Qte defaults to 1 and DateDemande to the moment
 * the instance is built.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;
using Prism.Mvvm;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models
{
    /// <summary>
    /// Commande client passée à l'avance : un client demande un produit
    /// avant réception. Cycle de vie constaté à la centrale :
    /// EnAttente → Prete (contrôle des stocks + valorisation) →
    /// Honoree (réception enregistrée) ou Annulee.
    /// </summary>
    public class CommandeClientSet : BindableBase, IPKable<int>, IAuditable
    {
        private int id;
        public int Id { get => id; set => SetProperty(ref id, value); }

        private Guid produitId;
        public Guid ProduitId { get => produitId; set => SetProperty(ref produitId, value); }

        private decimal qte = 1m;
        public decimal Qte { get => qte; set => SetProperty(ref qte, value); }

        private int? clientSetId;
        public int? ClientSetId { get => clientSetId; set => SetProperty(ref clientSetId, value); }

        // Snapshot du nom + téléphone du client (saisi à la demande, ou tiré
        // de la fiche client quand ClientSetId est choisi)
        private string nomClient;
        public string NomClient { get => nomClient; set => SetProperty(ref nomClient, value); }

        private string telephone;
        public string Telephone { get => telephone; set => SetProperty(ref telephone, value); }

        private DateTime dateDemande = DateTime.Now;
        public DateTime DateDemande { get => dateDemande; set => SetProperty(ref dateDemande, value); }

        private StatutCommandeClient statut;
        /// <summary>
        /// There is no initializer, so a new order holds the enum's default (zero) value.
        /// </summary>
        public StatutCommandeClient Statut { get => statut; set => SetProperty(ref statut, value); }

        private string commentaire;
        public string Commentaire { get => commentaire; set => SetProperty(ref commentaire, value); }

        /// <summary>
        /// The audit columns are plain auto-properties that raise no change notification, unlike
        /// the business fields above.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? LastModifiedAt { get; set; }
        public int? LastModifiedBy { get; set; }

        public virtual EmployeSet CreatedByEmploye { get; set; }

        public virtual EmployeSet LastModifiedByEmploye { get; set; }

        /// <summary>
        /// Both labels fall back to "Admin" when the employee navigation is null. Otherwise Nom and
        /// Prenom are joined and trimmed, so a null Prenom yields just the Nom. Neither label is
        /// notified when the navigation changes.
        /// </summary>
        [NotMapped]
        public string CreeParAffichage => CreatedByEmploye is null
            ? "Admin"
            : $"{CreatedByEmploye.Nom} {CreatedByEmploye.Prenom}".Trim();

        [NotMapped]
        public string ModifieParAffichage => LastModifiedByEmploye is null
            ? "Admin"
            : $"{LastModifiedByEmploye.Nom} {LastModifiedByEmploye.Prenom}".Trim();

        private ProduitSet produit;
        [ForeignKey("ProduitId")]
        public virtual ProduitSet Produit { get => produit; set => SetProperty(ref produit, value); }

        private ClientSet client;
        [ForeignKey("ClientSetId")]
        public virtual ClientSet Client { get => client; set => SetProperty(ref client, value); }

        /// <summary>
        /// This is NotMapped, so it is not stored. It stays null on a loaded row until some code
        /// assigns it, and it is unrelated to the Produit navigation.
        /// </summary>
        private string nomProduit;
        [NotMapped]
        public string NomProduit { get => nomProduit; set => SetProperty(ref nomProduit, value); }
    }
}
