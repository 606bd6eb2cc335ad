using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// État de la session surveillée : type de session, blocage hors horaires,
	/// emploi du temps et délai d'inactivité.
	/// </summary>
	public sealed class EtatSessionSurveillee
    {
		// true = session employé, false = session administrateur
		public bool SessionEmploye { get; init; }

        // blocage du PIN hors horaires pour la session employé
        public bool BloquerHorsHoraires { get; init; }

        // emploi du temps
        public IReadOnlyCollection<JourTravailSet> Semaine { get; init; }

        // délai d'inactivité
        public TimeSpan DelaiInactivite { get; init; }
	}
}
