/*
 * Pairs a Condit string with an int Nombre that defaults to 0.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class Conditionnement
{
    public string Condit { get; set; } = null!;

    public int Nombre { get; set; }
}
