using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// Surveillance de la session ouverte : verrouillage après inactivité et, pour un employé
	/// bloqué hors horaires, à la sortie de son emploi du temps.
	/// </summary>
	public interface IVerrouillageSessionSurveillance
    {
        EtatSessionSurveillee Etat { get; }

        /// <summary>Relit l'état pour la session de l'employé donné (null = administrateur).</summary>
        Task ActualiserAsync(EmployeSet employe);

        /// <summary>Note une activité de l'utilisateur à l'instant donné.</summary>
        void SignalerActivite(DateTime instant);

        /// <summary>La session doit-elle être verrouillée à l'instant donné ?</summary>
        bool DoitVerrouiller(DateTime maintenant);
    }
}
