namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

/// <summary>Exception levée par les opérations de rapprochement commande/stock.</summary>
public sealed class RapprochementException : Exception
{
    /// <summary>Code stable de l'erreur.</summary>
    public string Code { get; }

    /// <summary>Crée une exception de rapprochement avec un code stable.</summary>
    public RapprochementException(string code, string message) : base(message)
    {
        // The code is stored exactly as given, with no check, so a null or empty value passes
        // through unchanged.
        Code = code;
    }
}
