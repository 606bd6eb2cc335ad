/*
 * Pairs a Code with a Libelle; Code starts as a null! placeholder.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class TypePosologie
{
    public string Code { get; set; } = null!;

    public string Libelle { get; set; }
}
