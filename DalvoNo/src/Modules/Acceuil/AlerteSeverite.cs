namespace DalvoNo.Modules.Acceuil
{
    /// <summary>Gravité d'une alerte de la page d'accueil (son nom sert de clé de style : <see cref="AcceuilAlerte.SeveriteCle"/>).</summary>
    public enum AlerteSeverite
    {
        Info,
        Warning,
        Danger,
    }
}
