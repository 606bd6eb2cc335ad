using System;

namespace DalvoNo.Modules.Stock.Echanges.EnLigne;

/// <summary>
/// Erreur d'un échange en ligne, accompagnée de son code de classification (<see cref="Code"/>).
/// </summary>
public class EchangeEnLigneException : Exception
{
    /// <summary>Le partenaire n'est pas lié à votre officine.</summary>
    public const string PartenaireNonLie = "partenaire_non_lie";

    /// <summary>Produit(s) inconnu(s) de votre système.</summary>
    public const string ProduitsInconnus = "produits_inconnus";

    /// <summary>Transfert déjà reçu ou refusé.</summary>
    public const string TransfertDejaTraite = "transfert_deja_traite";

    /// <summary>Construit l'erreur avec son code de classification.</summary>
    public EchangeEnLigneException(string code, string message) : base(message)
        => Code = code;

    /// <summary>Code de classification (l'une des constantes de cette classe).</summary>
    public string Code { get; }
}
