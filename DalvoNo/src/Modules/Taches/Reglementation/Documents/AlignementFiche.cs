namespace DalvoNo.Modules.Taches.Reglementation.Documents;

/// <summary>Alignement du texte d'une colonne de fiche PDF.</summary>
public enum AlignementFiche
{
    Gauche,
    Centre,
    Droite,
}
