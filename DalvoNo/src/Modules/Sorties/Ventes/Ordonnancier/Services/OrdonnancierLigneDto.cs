/*
 * Plain data holder with no logic: one line tied to a sale by SortieId, with order number, date,
 * optional patient names, product and optional DCI, quantity, cancellation and
 * supporting-documents flags, and an optional ListePsychotrope value.
 */
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;

public class OrdonnancierLigneDto
{
    public int       LigneId               { get; set; }
    public int       NumeroOrdre           { get; set; }
    public int       SortieId              { get; set; }
    public DateTime  Date                  { get; set; }
    public string?   NomPatient            { get; set; }
    public string?   PrenomPatient         { get; set; }
    public string    NomProduit            { get; set; }
    public string?   DCI                   { get; set; }
    public decimal   Quantite              { get; set; }
    public bool      IsAnnule              { get; set; }
    public bool      HasPiecesJustificatives { get; set; }
    public ListePsychotrope? ListePsychotropeType { get; set; }
}
