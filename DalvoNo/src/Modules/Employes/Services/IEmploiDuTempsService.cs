using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// Lecture de l'emploi du temps d'un employé et vérification horaire.
	/// </summary>
	public interface IEmploiDuTempsService
    {
        Task<bool> IsEmployeEnPosteAsync(int employeId, DateTime dateHeureRecherche);

        Task<bool> EstDansSesHorairesAsync(int employeId, DateTime dateHeure);

        Task<IReadOnlyCollection<JourTravailSet>> ChargerSemaineAsync(int employeId);
    }
}
