namespace DalvoNo.Modules.Core.AI;

/// <summary>
/// Résultat d'IA livré en plusieurs fragments (tableau JSON, extraction par paquets) :
/// <see cref="ReponseJsonIA"/> replie les fragments de gauche à droite avec <see cref="FusionnerAvec"/>.
/// </summary>
public interface IFragmentsIA<T>
{
    T FusionnerAvec(T suivant);
}
