namespace DalvoNo.Modules.Taches;

/// <summary>
/// Ce qu'une passe de traitement des tâches a fait.
///
/// <see cref="Executee"/> distingue une passe sautée d'une passe qui a tourné sans rien faire.
/// </summary>
public sealed class RapportPasseTaches
{
    public bool Executee { get; set; }
    public string? RaisonSaut { get; set; }

    public int Creees { get; set; }
    public int Fermees { get; set; }
    public int Affectees { get; set; }
    public int Rappels { get; set; }
    public int Escalades { get; set; }
    public int Occurrences { get; set; }

    public bool CompteRenduEnvoye { get; set; }

    /// <summary>
    /// L'analyse automatique a été coupée : aucune tâche n'a été créée, seules les tâches déjà
    /// ouvertes que la base dit faites ont été fermées.
    ///
    /// <para>Ne pas le confondre avec <see cref="Erreurs"/> : celles-ci disent qu'une tâche n'est
    /// pas passée.</para>
    /// </summary>
    public bool CreationCoupee { get; set; }
    public List<string> Erreurs { get; } = new();

    /// <summary>
    /// A skipped pass shows only its reason. The counters are printed only when the pass actually
    /// ran.
    /// </summary>
    public override string ToString() => Executee
        ? (CreationCoupee ? "analyse automatique coupée (aucune tâche créée ; seules les tâches déjà ouvertes que la base dit faites sont fermées) ; " : "")
            + $"créées {Creees}, fermées {Fermees}, affectées {Affectees}, rappels {Rappels}, escalades {Escalades}, routines {Occurrences}"
            + (Erreurs.Count > 0 ? $", {CompteRenduTaches.Pluriel(Erreurs.Count, "erreur", null)}" : "")
        : $"passe sautée ({RaisonSaut})";
}
