/*
 * Flat row with Id, Nom and NomNormalise, projected by FormeViewModel from Forme entities.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Formes;

public class FormeDto : IPKable, IPKable<int>
{
    public int Id {get;set;}
    public string Nom {get;set;}
    public string NomNormalise {get;set;}
}
