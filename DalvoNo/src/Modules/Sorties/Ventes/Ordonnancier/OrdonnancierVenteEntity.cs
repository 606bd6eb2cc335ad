/*
 * Holds one sale row of the journal: patient, employee, status, cancellation and document flags,
 * photo counts per type, the underlying sale record and its journal lines. The photo flags are
 * computed from the counts on each read, and no change is notified.
 */
using System;
using System.Collections.ObjectModel;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

public class OrdonnancierVenteEntity : IPKable, IPKable<int>
{
    public int    Id                    { get; set; }
    public int?   ClientSetId           { get; set; }
    public int    NumeroOrdre           { get; set; }
    public DateTime Date                { get; set; }
    public DateTime CreatedAt           { get; set; }
    public string NomPatient            { get; set; }
    public string PrenomPatient         { get; set; }
    public string Employe               { get; set; }
    public string Statut                { get; set; }
    public bool   HasPiecesJustificatives { get; set; }
    public bool   IsAnnule              { get; set; }

    // ── Photos ────────────────────────────────────────────────────────────────
    public int  NbPhotosOrdonnance { get; set; } = 0;
    public int  NbPhotosCNI        { get; set; } = 0;
    public bool HasPhotosOrdonnance => NbPhotosOrdonnance > 0;
    public bool HasPhotosCNI        => NbPhotosCNI > 0;
    /// <summary>
    /// True only with at least one Ordonnance photo and one CNI photo.
    /// OrdonnancierRowColorConverter uses the success brush only when this holds.
    /// </summary>
    public bool IsComplete          => HasPhotosOrdonnance && HasPhotosCNI;

    /// <summary>
    /// The setter is internal, so only code in this assembly can attach the sale.
    /// </summary>
    public SortieVenteSetBase Vente { get; internal set; }

    public ObservableCollection<OrdonnancierJournalEntity> Lignes { get; set; } = [];
}
