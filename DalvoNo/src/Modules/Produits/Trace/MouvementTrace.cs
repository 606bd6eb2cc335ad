using System.Windows.Controls;
using DalvoNo.Core.UI;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace;

public sealed class MouvementTrace : ITraceable
{
    /// <summary>Cible canonique de la trace : la ligne de lot —
    /// la source de vérité des quantités. GUID vide : pas de navigation.</summary>
    public CibleTrace CibleTrace => new(LotId, Guid.Empty);

    public int Id { get; init; }
    public DateTime Date { get; init; }
    public FamilleMouvement Famille { get; init; }
    /// <summary>
    /// LotId also feeds CibleTrace, so changing it moves where the trace points.
    /// </summary>
    public int LotId { get; init; }
    public DateTime? Expiration { get; init; }
    public int DepotId { get; init; }
    /// <summary>Quantité du mouvement, signée : positive en entrée, négative en
    /// sortie. Champ canonique — tout le reste (colonnes entrée/sortie, spécificités
    /// de famille) en dérive.</summary>
    public decimal Qte { get; init; }

    /// <summary>Colonne « entrée » : strictement positif, null sinon.</summary>
    public decimal? QteEntree => Qte > 0 ? Qte : null;

    /// <summary>Colonne « sortie » : valeur absolue de la quantité des lignes de sortie.
    /// `Qte = -QteSortie` sur les lignes de sortie ; null à zéro exact/entrée.</summary>
    public decimal? QteSortie => Qte < 0 ? -Qte : null;
    /// <summary>True pour une ligne de mouvement marquant une ENTRÉE (Qte > 0) sur
    /// son lot.</summary>
    public bool EstEntree => Qte > 0;
    /// <summary>
    /// Display text and tone are derived on each read from Qte and Famille, so they always follow
    /// the canonical fields.
    /// </summary>
    public string QteSignee => TraceStock.QteSignee(Qte);
    public TonTuile Ton => TraceStock.Ton(Famille);
    public string Nature { get; init; } = "";

    public string LotCode { get; init; } = "";
    public string NumeroLot { get; init; } = "";
    /// <summary>
    /// Running balances are set after construction, once rows are ordered by date then Rang; they
    /// are not part of the movement itself.
    /// </summary>
    public decimal SoldeLot { get; internal set; }
    public decimal SoldeProduit { get; internal set; }
    public string Depot { get; init; } = "";
    public string? Piece { get; init; }
    public string? Tiers { get; init; }
    public int? ClientId { get; init; }
    public string? Employe { get; init; }
    public decimal? PrixVente { get; init; }
    public decimal? PrixAchat { get; init; }
    public string? Etat { get; init; }
    public string? Detail { get; init; }
    public PieceCible? Ouvrir { get; init; }
    /// <summary>True quand la ligne sait où elle vit — sinon la rangée reste statique.</summary>
    public bool PeutOuvrir => Ouvrir is not null;
    /// <summary>Stabilise les mouvements d'un même jour pour le calcul de solde ; non exposé en UI.</summary>
    internal int Rang { get; init; }
}
