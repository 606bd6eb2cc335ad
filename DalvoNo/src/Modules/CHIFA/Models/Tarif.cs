/*
 * Holds a MontantTarif for a NumEnr from DDebut to an optional DFin; DDebut defaults to DateOnly's
 * minimum value.
 */
using System;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Tarif
{
    public string NumEnr { get; set; } = null!;

    public DateOnly DDebut { get; set; }

    public DateOnly? DFin { get; set; }

    public decimal? MontantTarif { get; set; }
}
