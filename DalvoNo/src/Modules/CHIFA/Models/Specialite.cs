/*
 * Pairs a CodeSp with a Libelle; no navigation here links it to other CodeSp fields.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class Specialite
{
    public string CodeSp { get; set; } = null!;

    public string Libelle { get; set; }
}
