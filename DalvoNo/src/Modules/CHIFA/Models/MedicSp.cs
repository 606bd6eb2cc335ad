/*
 * Pairs a NumEnr with a CodeSp, both strings with no initial value.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class MedicSp
{
    public string NumEnr { get; set; }

    public string CodeSp { get; set; }
}
