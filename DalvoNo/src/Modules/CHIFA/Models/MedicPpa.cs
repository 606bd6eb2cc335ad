/*
 * Holds a Ppa for a NumEnr with optional DateDebut and DateFin; Ppa itself is never null and
 * defaults to 0.
 */
using System;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class MedicPpa
{
    public string NumEnr { get; set; }

    public DateOnly? DateDebut { get; set; }

    public DateOnly? DateFin { get; set; }

    public decimal Ppa { get; set; }
}
