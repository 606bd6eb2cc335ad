/*
 * Pairs an Ip string with an int CodeAffect, which is a string on Facture.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class Token
{
    public string Ip { get; set; }

    public int CodeAffect { get; set; }
}
