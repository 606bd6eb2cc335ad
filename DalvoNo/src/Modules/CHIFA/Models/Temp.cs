/*
 * Holds a single Data string with no initial value.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class Temp
{
    public string Data { get; set; }
}
