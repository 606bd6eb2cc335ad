using System;

namespace DalvoNo.Models
{
    // Surveillance des tâches : valeurs horodatées en heure locale (DateTime.Now).

    /// <summary>Définition d'une tâche récurrente (registre), avec récurrence typée
    /// et exigences de preuve.</summary>
    public class TacheRecurrenteSet
    {
        /// <summary>
        /// Primary key of the recurring task definition.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Title shown for the task; the existing note gives its 200-character limit.
        /// </summary>
        public string Titre { get; set; }              // max 200
        public string? Consigne { get; set; }
        /// <summary>« Quotidienne » | « Hebdomadaire » | « Mensuelle ».</summary>
        public string Frequence { get; set; } = "Quotidienne";
        /// <summary>Pour Hebdomadaire : bit i = jour #i (lun=bit0 .. dim=bit6).</summary>
        public int JoursSemaine { get; set; }
        /// <summary>Pour Mensuelle : jour du mois 1-31.</summary>
        public int JourDuMois { get; set; } = 1;
        /// <summary>
        /// Local time of day when the task falls due; defaults to 08:00.
        /// </summary>
        public TimeSpan Heure { get; set; } = new TimeSpan(8, 0, 0);
        /// <summary>
        /// Length of the window after Heure, in minutes; 120 with the default Heure gives a window
        /// from 08:00 to 10:00.
        /// </summary>
        public int DureeMinutes { get; set; } = 120;
        /// <summary>Poste ciblé ou « equipe ».</summary>
        public string Destinataire { get; set; } = "equipe";
        /// <summary>
        /// Plain integer with no range enforced here.
        /// </summary>
        public int Priorite { get; set; }
        /// <summary>Preuve exigée à la fermeture : « Aucune » | « Commentaire » | « Photo » | « NoteVocale ».</summary>
        public string PreuveExigee { get; set; } = PreuvesTache.Aucune;
        /// <summary>Fermeture soumise à validation admin.</summary>
        public bool ValidationAdmin { get; set; }
        /// <summary>Consignes pas-à-pas (texte, une par ligne).</summary>
        public string? Etapes { get; set; }
        /// <summary>
        /// New definitions start active.
        /// </summary>
        public bool Actif { get; set; } = true;

        /// <summary>
        /// Both timestamps take DateTime.Now when the object is built, so they are local time, like
        /// the rest of this file.
        /// </summary>
        public DateTime CreeLe { get; set; } = DateTime.Now;
        public DateTime ModifieLe { get; set; } = DateTime.Now;
    }

    /// <summary>Réglages globaux tâches : ligne unique de surveillance + compte rendu.</summary>
    public class ReglagesTachesSet
    {
        /// <summary>
        /// Only one settings row exists, and it always uses this key; lookups should go by IdUnique
        /// rather than by the first row found.
        /// </summary>
        public const int IdUnique = 1;
        /// <summary>
        /// Defaults to IdUnique, so a freshly built instance already points at the single row.
        /// </summary>
        public int Id { get; set; } = IdUnique;
        /// <summary>
        /// The engine defaults to on, while TachesActives below defaults to off.
        /// </summary>
        public bool MoteurActif { get; set; } = true;
        /// <summary>DateTime.Now du dernier passage cycle.</summary>
        public DateTime? DernierePasse { get; set; }
        /// <summary>Alimenter l'escalade Telegram automatiquement.</summary>
        public bool EscaladeTelegram { get; set; } = true;

        /// <summary>DateTime.Now du dernier compte rendu.</summary>
        public DateTime? DernierCompteRendu { get; set; }
        /// <summary>Envoyer automatiquement le compte rendu Telegram (1 fois/jour).</summary>
        public bool CompteRenduSoir { get; set; } = true;
        /// <summary>Heure d'envoi du compte rendu.</summary>
        public TimeSpan HeureCompteRendu { get; set; } = new TimeSpan(20, 0, 0);

        /// <summary>
        /// Off by default, so a new settings row leaves tasks inactive until someone turns them on.
        /// </summary>
        public bool TachesActives { get; set; } = false;
        /// <summary>
        /// Local time of the last change to the settings, set when the object is built.
        /// </summary>
        public DateTime ModifieLe { get; set; } = DateTime.Now;
    }

    /// <summary>Présence explicite d'un collaborateur sur le poste. Absence de ligne
    /// = « personne sur le poste ».</summary>
    public class PresenceEmployeSet
    {
        /// <summary>FK EmployeSet.</summary>
        public int EmployeSetId { get; set; }
        /// <summary>
        /// Null when no post is given; one row per employee is implied by the EmployeSetId key.
        /// </summary>
        public string? Poste { get; set; }
        /// <summary>Départ à ce poste (clic du collaborateur).</summary>
        public DateTime Depuis { get; set; } = DateTime.Now;
        /// <summary>Dernier signe de présence = « actif maintenant ».</summary>
        public DateTime DernierSigne { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Task statuses stored as strings; changing a value changes what already-stored rows mean.
    /// </summary>
    public static class StatutsTache
    {
        public const string AFaire = "AFaire";
        public const string EnCours = "EnCours";
        public const string Bloquee = "Bloquee";
        public const string AValider = "AValider";
        public const string Faite = "Faite";
        public const string Annulee = "Annulee";

        /// <summary>
        /// Open statuses are every status except Faite and Annulee.
        /// </summary>
        public static readonly string[] Ouverts = { AFaire, EnCours, Bloquee, AValider };

        /// <summary>
        /// Does an exact, case-sensitive match; a null or unknown status counts as not open.
        /// </summary>
        public static bool EstOuvert(string statut) => Array.IndexOf(Ouverts, statut) >= 0;

        /// <summary>
        /// Maps a status to its display label. Faite maps to its own code because the code and the
        /// label are the same text. An unknown status is returned as it is, and null becomes "—".
        /// </summary>
        public static string Libelle(string statut) => statut switch
        {
            AFaire => "À faire",
            EnCours => "En cours",
            Bloquee => "Bloquée",
            AValider => "À valider",
            Faite => Faite,
            Annulee => "Annulée",
            _ => statut ?? "—"
        };
    }

    /// <summary>
    /// Proof types stored in TacheRecurrenteSet.PreuveExigee.
    /// </summary>
    public static class PreuvesTache
    {
        public const string Aucune = "Aucune";
        public const string Commentaire = "Commentaire";
        public const string Photo = "Photo";
        public const string NoteVocale = "NoteVocale";

        /// <summary>
        /// Builds the phrase that names the required proof. Aucune, null and any unknown value all
        /// give "aucune preuve".
        /// </summary>
        public static string Libelle(string preuve) => preuve switch
        {
            Commentaire => "un commentaire",
            Photo => "une photo",
            NoteVocale => "une note vocale",
            _ => "aucune preuve"
        };
    }
}
