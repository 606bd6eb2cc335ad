namespace DalvoNo.Modules.Core.Exceptions;

/// <summary>Traitement d'une erreur survenue pendant une action de l'utilisatrice.</summary>
public interface IErrorHandler
{
    /// <param name="ex">L'erreur.</param>
    /// <param name="contexte">L'action en cours, en titre du message.</param>
    void Handle(Exception ex, string contexte);
}
