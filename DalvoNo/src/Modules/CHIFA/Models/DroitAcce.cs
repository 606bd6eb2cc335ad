/*
 * Ties an Utilisateur, by IdUser, to a Composant string, with Activer nullable so an unset value
 * differs from false.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class DroitAcce
{
    public int IdUser { get; set; }

    public string Composant { get; set; }

    public bool? Activer { get; set; }

    public virtual Utilisateur IdUserNavigation { get; set; } = null!;
}
