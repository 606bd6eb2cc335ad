/*
 * Holds a single NumSerie string, null until assigned.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class Morfine
{
    public string NumSerie { get; set; } = null!;
}
