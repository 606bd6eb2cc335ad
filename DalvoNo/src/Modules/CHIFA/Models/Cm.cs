/*
 * Plain Cm record: the three strings start as null! placeholders, while DateCm may be left null.
 */
using System;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Cm
{
    public string RefCm { get; set; } = null!;

    public string NumFact { get; set; } = null!;

    public string NumAssure { get; set; } = null!;

    public DateOnly? DateCm { get; set; }
}
