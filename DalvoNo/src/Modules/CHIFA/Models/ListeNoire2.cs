/*
 * Holds a NumSerie with six more strings; even DateMiseLn and DateInsert are strings, so no date
 * parsing happens here.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class ListeNoire2
{
    public string DateMiseLn { get; set; }

    public string NumSerie { get; set; } = null!;

    public string Statut { get; set; }

    public string DateInsert { get; set; }

    public string Benef { get; set; }

    public string Col { get; set; }

    public string Motif { get; set; }
}
