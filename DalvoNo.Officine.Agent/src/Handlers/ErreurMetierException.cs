namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Exception metier (code d'erreur SuperRemote stable attendu par le satellite),
/// mappee en <c>IPC_ErreurResponse</c> par RequestDispatcher. Definie dans
/// pharma-agent pour que les handlers metier du
/// module Officine soient extraits ici sans dependre du Portal (leur ancien
/// domicile).
/// </summary>
public class ErreurMetierException : Exception
{
    /// <summary>
    /// The code must stay stable because the satellite matches on it; the message is free text.
    /// </summary>
    public ErreurMetierException(string codeErreur, string message) : base(message)
        => CodeErreur = codeErreur;

    public string CodeErreur { get; }
}
