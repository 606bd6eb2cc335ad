/*
 * Holds an Utilisateur with IdUser, NomUtilisateur and MotPasse strings and a nullable Admin flag;
 * DroitAcces starts empty and holds the DroitAcce entries.
 */
using System.Collections.Generic;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Utilisateur
{
    public virtual ICollection<DroitAcce> DroitAcces { get; set; } = new List<DroitAcce>();

    public string NomUtilisateur { get; set; }

    public string MotPasse { get; set; }

    public bool? Admin { get; set; }

    public int IdUser { get; set; }
}
