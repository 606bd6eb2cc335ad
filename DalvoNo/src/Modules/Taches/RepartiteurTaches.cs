namespace DalvoNo.Modules.Taches;

/// <summary>Un candidat pour la prise en charge d'une tâche.</summary>
public sealed class CandidatTache
{
    public int EmployeId { get; init; }
    public string Nom { get; init; } = "";
    public int? RoleId { get; init; }
    public bool Actif { get; init; } = true;

    public bool Present { get; init; }

    public bool DansSesHoraires { get; init; }
    public bool EnConge { get; init; }

    /// <summary>Clés « ressource:action », minuscules.</summary>
    public IReadOnlySet<string> Droits { get; init; } = new HashSet<string>();

    /// <summary>Tâches actuellement en cours pour cet employé (départage à égalité).</summary>
    public int Charge { get; init; }
}

/// <summary>Résultat d'une affectation.</summary>
public readonly record struct AffectationTache(DestinataireTache Destinataire, int? EmployeId)
{
    /// <summary>Aucun employé désigné et pas chez le titulaire : la tâche attend d'être prise.</summary>
    public bool EnAttente => EmployeId is null && Destinataire.Genre != GenreDestinataire.Titulaire;
}

/// <summary>
/// Répartiteur des tâches sur l'équipe.
/// </summary>
public static class RepartiteurTaches
{
    /// <summary>Actif, pas en congé, et présent ou dans ses horaires.</summary>
    public static bool EstDisponible(CandidatTache c) => c.Actif && !c.EnConge && (c.Present || c.DansSesHoraires);

    /// <summary>
    /// A type without a resource needs no right; the key comparison is lower-case, matching how
    /// Droits is stored.
    /// </summary>
    public static bool ADroit(CandidatTache c, TypeTache type) =>
        string.IsNullOrEmpty(type.Ressource) || c.Droits.Contains((type.Ressource + ":" + type.Action).ToLowerInvariant());

    /// <summary>
    /// Choisit un candidat pour un routage ordonné.
    ///
    /// Parcourt le routage dans l'ordre : le premier palier qui a un candidat éligible gagne.
    /// À palier égal, le moins chargé l'emporte, puis l'id le plus petit (ordre stable).
    /// Sans candidat, la tâche reste au premier destinataire ; un employé inactif cède la
    /// place au palier suivant qui n'est pas un employé, à défaut au titulaire.
    /// </summary>
    public static AffectationTache Affecter(IReadOnlyList<DestinataireTache> routage, TypeTache type,
                                            IReadOnlyCollection<CandidatTache> candidats,
                                            int? employePrefere = null)
    {
        // Only available candidates holding the right are considered by every routing step,
        // including the preferred employee.
        var actifs = candidats.Where(c => EstDisponible(c) && ADroit(c, type)).ToList();

        // L'employé préféré, s'il est éligible, est désigné d'office ; sinon on retombe
        // sur le routage.
        if (employePrefere is { } pref && actifs.FirstOrDefault(c => c.EmployeId == pref) is not null)
            return new AffectationTache(DestinataireTache.Employe(pref), pref);

        // An empty routing acts as a single "Equipe" step, so liste[0] below always exists.
        var liste = routage.Count > 0 ? routage : new[] { DestinataireTache.Equipe };

        foreach (var d in liste)
        {
            switch (d.Genre)
            {
                case GenreDestinataire.Titulaire:
                    // Le titulaire est le chemin garanti : attribuer sans condition.
                    // On ne vérifie même pas qu'elle a le droit — c'est toujours un cas à couvrir.
                    return new AffectationTache(d, null);

                case GenreDestinataire.Employe:
                    // A named employee is only chosen when present in the eligible list;
                    // availability and rights both apply.
                    if (actifs.Any(c => c.EmployeId == d.Id)) return new AffectationTache(d, d.Id);
                    break;

                case GenreDestinataire.Role:
                    if (MoinsCharge(actifs.Where(c => c.RoleId == d.Id)) is { } parRole)
                        return new AffectationTache(d, parRole.EmployeId);
                    break;

                default: // Equipe
                    if (MoinsCharge(actifs) is { } parLibre)
                        return new AffectationTache(d, parLibre.EmployeId);
                    break;
            }
        }

        // Reached only when no step found a candidate; the task falls back to the first step of
        // the routing.
        var premiere = liste[0];
        return premiere.Genre switch
        {
            GenreDestinataire.Titulaire => new AffectationTache(premiere, null),
            GenreDestinataire.Employe when candidats.Any(c => c.EmployeId == premiere.Id && c.Actif)
                => new AffectationTache(premiere, premiere.Id),
            GenreDestinataire.Employe => Repli(liste),
            _ => new AffectationTache(premiere, null)
        };
    }

    /// <summary>Premier destinataire suivant qui n'est pas un employé ; à défaut, le titulaire.</summary>
    static AffectationTache Repli(IReadOnlyList<DestinataireTache> liste)
    {
        foreach (var d in liste.Skip(1))
        {
            if (d.Genre != GenreDestinataire.Employe)
                return new AffectationTache(d, null);
        }

        // When every later step is an employee, the titulaire takes it as the guaranteed path.
        return new AffectationTache(DestinataireTache.Titulaire, null);
    }

    /// <summary>Le candidat le moins chargé, puis l'id le plus petit.</summary>
    static CandidatTache? MoinsCharge(IEnumerable<CandidatTache> candidats) =>
        candidats.OrderBy(x => x.Charge).ThenBy(x => x.EmployeId).FirstOrDefault();

    /// <summary>
    /// Ce collaborateur peut-il prendre une tâche adressée à ce destinataire ? Équipe : s'il
    /// en a le droit ; rôle ou employé : s'il correspond. Une tâche du titulaire ne se prend pas.
    /// </summary>
    public static bool PeutPrendre(DestinataireTache destinataire, TypeTache type, CandidatTache c) =>
        destinataire.Genre switch
        {
            GenreDestinataire.Equipe   => ADroit(c, type),
            GenreDestinataire.Role     => c.RoleId == destinataire.Id,
            GenreDestinataire.Employe  => c.EmployeId == destinataire.Id,
            _ => false
        };
}
