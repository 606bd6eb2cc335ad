/*
 * A task record with a status, an assignee, reminder and refusal counters, an optional countdown
 * value and a list of steps. A new task starts as "AFaire", with origin "Regle", recipient
 * "equipe" and no required proof ("Aucune"). CreeLe, ProgrammeeLe and ModifieLe default to local
 * time at creation. The integer counters start at 0.
 */
namespace DalvoNo.Models;

public class TacheSet
{
    public Guid Id { get; set; }

    public string? Cle { get; set; }

    public string Type { get; set; }
    public string Titre { get; set; }
    public string? Consigne { get; set; }
    public string? ObjetType { get; set; }
    public string? ObjetId { get; set; }

    public int Priorite { get; set; }
    public DateTime? Echeance { get; set; }

    public int? EmployeSetId { get; set; }
    public int? EmployePrefereId { get; set; }
    public bool AffectationFerme { get; set; }
    public bool ValidationAdmin { get; set; }
    public int? CreeParEmployeId { get; set; }

    public DateTime CreeLe { get; set; } = DateTime.Now;
    public DateTime ProgrammeeLe { get; set; } = DateTime.Now;
    public string Statut { get; set; } = "AFaire";
    public int? PriseParEmployeId { get; set; }
    public DateTime? PriseLe { get; set; }
    public DateTime? TermineeLe { get; set; }
    public string Origine { get; set; } = "Regle";
    public string Destinataire { get; set; } = "equipe";
    public int? TermineeParEmployeId { get; set; } = default;
    public bool FermeeParLaBase { get; set; }
    public string? MotifBlocage { get; set; }
    /// <summary>
    /// Starts at 0 and sits next to DernierMotifRefus, which holds the latest refusal reason.
    /// </summary>
    public int NbRefus { get; set; }
    public string? DernierMotifRefus { get; set; }
    public int NiveauRelance { get; set; }
    public DateTime? DerniereRelance { get; set; }

    public decimal? CompteurInitial { get; set; }
    public decimal? CompteurRestant { get; set; }
    public string? UniteCompteur { get; set; }
    public string PreuveExigee { get; set; } = "Aucune";
    public DateTime ModifieLe { get; set; } = DateTime.Now;
    public int? RecurrenteId { get; set; }

    /// <summary>
    /// Starts as an empty list, so code can add steps without a null check.
    /// </summary>
    public virtual ICollection<TacheEtapeSet> Etapes { get; set; } = new List<TacheEtapeSet>();
}
