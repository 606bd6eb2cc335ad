namespace DalvoNo.Modules.Statistiques.Query;

/// <summary>Mesure d'une série temporelle (Ca est l'autre graphie de CA).</summary>
public enum Mesure
{
    CA,
    Ca = CA,
    Marge,
    TauxMarge,
    Quantite
}

/// <summary>Présentation d'une série : valeurs brutes, base 100 ou cumul.</summary>
public enum Affichage
{
    Valeurs,
    Base100,
    Cumule
}

/// <summary>Alignement des points de plusieurs séries comparées.</summary>
public enum Alignement
{
    ParPosition,
    ParClé
}
