namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>D'où vient l'adresse de la vidéo de premier démarrage (voir <see cref="VideoDemarrage"/>).</summary>
public enum SourceVideo
{
    /// <summary>Adresse notée dans les réglages du poste.</summary>
    Poste,
    /// <summary>Fichier publié sur le dépôt de mises à jour.</summary>
    Publiee,
    /// <summary>Copie locale du fichier publié.</summary>
    Cache,
    /// <summary>Recherche YouTube, faute de mieux.</summary>
    Recherche,
}

/// <summary>La vidéo à ouvrir : son titre, son adresse et sa provenance.</summary>
public sealed record VideoDemarrageInfo(string Titre, string Url, SourceVideo Source);
