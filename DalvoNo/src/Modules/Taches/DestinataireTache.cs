/*
 * Represents who a task goes to as a kind plus an id, and converts it to and from the text form
 * written by ToString and a ';'-separated list form. All parsing goes through TryLire, which Lire
 * and LireListe reuse; unreadable text falls back to the team or is dropped.
 */
namespace DalvoNo.Modules.Taches;

/// <summary>
/// Destinataire d'une tâche : le titulaire, l'équipe, un employé nommé ou un rôle.
///
/// Forme texte : « employe:12 ».
/// </summary>
public readonly record struct DestinataireTache(GenreDestinataire Genre, int Id = 0)
{
    /// <summary>
    /// Titulaire and Equipe keep Id at 0, so equality, which the list de-duplication relies on,
    /// compares Genre and Id together.
    /// </summary>
    public static DestinataireTache Titulaire => new(GenreDestinataire.Titulaire);
    public static DestinataireTache Equipe    => new(GenreDestinataire.Equipe);
    public static DestinataireTache Employe(int id) => new(GenreDestinataire.Employe, id);
    /// <summary>Tous les employés qui tiennent ce rôle.</summary>
    public static DestinataireTache Role(int id)    => new(GenreDestinataire.Role,    id);

    /// <summary>
    /// The default branch writes "equipe" for Equipe and for any other Genre value, matching the
    /// team fallback used when parsing.
    /// </summary>
    public override string ToString() => Genre switch
    {
        GenreDestinataire.Titulaire => "titulaire",
        GenreDestinataire.Employe   => "employe:" + Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        GenreDestinataire.Role      => "role:" + Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _                       => "equipe",
    };

    public static DestinataireTache Lire(string texte) => TryLire(texte, out var d) ? d : Equipe;

    public static bool TryLire(string texte, out DestinataireTache destinataire)
    {
        // Set before any check so that every failed parse leaves the team as the out value, which
        // Lire then returns.
        destinataire = Equipe;
        var clé = texte?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(clé)) return false;

        if (clé is "titulaire" or "admin") { destinataire = Titulaire; return true; }
        if (clé is "equipe" or "équipe")   { destinataire = Equipe;    return true; }

        var deux = clé.IndexOf(':');
        // The colon needs a non-empty prefix and the suffix must be a positive integer: " Role:4"
        // trims and lowercases to role:4 and yields Role(4), while ":4", "role:0" and "role:x"
        // fail.
        if (deux <= 0 || !int.TryParse(clé[(deux + 1)..], System.Globalization.NumberStyles.Integer,
                                       System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0)
            return false;

        switch (clé[..deux])
        {
            case "employe": destinataire = Employe(id); return true;
            case "role":    destinataire = Role(id);    return true;
            default: return false;
        }
    }

    /// <summary>Destinataires séparés par des « ; », sans doublon.</summary>
    public static System.Collections.Generic.List<DestinataireTache> LireListe(string texte)
    {
        var liste = new System.Collections.Generic.List<DestinataireTache>();
        if (string.IsNullOrWhiteSpace(texte)) return liste;
        // Invalid pieces are skipped: "titulaire; employe:3; EMPLOYE:3" gives Titulaire then a
        // single Employe(3), in first-seen order.
        foreach (var morceau in texte.Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            if (TryLire(morceau, out var d) && !liste.Contains(d)) liste.Add(d);
        return liste;
    }

    public static string EcrireListe(System.Collections.Generic.IEnumerable<DestinataireTache> liste)
        => string.Join(";", liste.Distinct().Select(d => d.ToString()));
}
