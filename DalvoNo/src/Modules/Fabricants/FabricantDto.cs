/*
 * Flat row with Id, Nom and Pays, filled by FabricantViewModel's projector from Fabricant
 * entities.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Fabricants;

public class FabricantDto : IPKable, IPKable<int>
{
    public int Id {get;set;}

    public string Nom {get;set;}

    public string Pays{get;set;} 
}
