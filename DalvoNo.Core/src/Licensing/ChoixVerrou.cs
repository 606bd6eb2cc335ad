/*
 * Two internal enums with explicit values: ChoixVerrou with two members and TonAlerte with three.
 */
namespace DalvoNo.Core.Licensing
{
    internal enum ChoixVerrou
    {
        Reactiver = 0,
        Quitter = 1
    }

    internal enum TonAlerte
    {
        Info = 0,
        Avertissement = 1,
        Erreur = 2
    }
}
