namespace DalvoNo.Modules.Sorties;

/// <summary>
/// Cible d'un glisser-déposer de ligne de vente vers une autre vente (instance) : dit si la
/// ligne est acceptée à cet endroit, puis l'accepte.
/// </summary>
public interface ILigneTransferTarget
{
    bool CanAccept(object ligne, object source, object target);

    void Accept(object ligne, object source, object target);
}
