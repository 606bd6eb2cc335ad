namespace DalvoNo.Core.Abstractions;

/// <summary>
/// Action de gestion apportée par le conteneur à l'écran d'une entité <typeparamref name="T"/>
/// (les écrans plusieurs-à-plusieurs les reçoivent toutes à la construction).
/// </summary>
public interface IManagementAction<T>
{
}
