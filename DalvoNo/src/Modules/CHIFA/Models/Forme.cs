/*
 * A Forme with its code and labels, plus a Medicaments collection that starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Forme
{
    public string CodeForme { get; set; } = null!;

    public string Libelle { get; set; }

    public string LibelleCourt { get; set; }

    public string Posologie { get; set; }

    public virtual ICollection<Medicament> Medicaments { get; set; } = new List<Medicament>();
}
