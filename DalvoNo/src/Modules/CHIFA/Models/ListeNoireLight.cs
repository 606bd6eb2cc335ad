/*
 * Holds a NumSerie with a DateLn string and an Oper string.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class ListeNoireLight
{
    public string DateLn { get; set; }

    public string NumSerie { get; set; } = null!;

    public string Oper { get; set; }
}
