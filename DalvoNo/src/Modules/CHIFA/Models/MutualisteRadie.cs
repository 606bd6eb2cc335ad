/*
 * Pairs a NumAssure with a CodeMut, both starting as null! placeholders.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class MutualisteRadie
{
    public string NumAssure { get; set; } = null!;

    public string CodeMut { get; set; } = null!;
}
