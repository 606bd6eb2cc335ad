namespace DalvoNo.Core.Searching;

public abstract partial class MultiLevelSearchViewModel<TL1, TL2>
{
	/// <summary>
	/// Saisie remise à vide après une sélection : liste fermée, filtre qui laisse tout passer
	/// (la saisie initiale du constructeur est la même).
	/// </summary>
	protected const string AllTL2Str = "";
}
