using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// Implémentation du service de vérification horaire.
	/// </summary>
	public class EmploiDuTempsService : IEmploiDuTempsService
    {
        // Fabrique de DbContext (et non instance partagée) : un contexte est créé puis libéré à chaque lecture.
        private readonly Func<DbContext> _dbContextFactory;

        public EmploiDuTempsService(Func<DbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

		public async Task<bool> IsEmployeEnPosteAsync(int employeId, DateTime dateHeureRecherche)
        {
            var semaine = await ChargerSemaineAsync(employeId);
            return EmploiDuTempsEvaluateur.EstEnPoste(semaine, dateHeureRecherche);
        }

        /// <summary>
        /// Un employé sans emploi du temps est considéré comme dans ses horaires.
        /// </summary>
        public async Task<bool> EstDansSesHorairesAsync(int employeId, DateTime dateHeure)
        {
            var semaine = await ChargerSemaineAsync(employeId);
            return EmploiDuTempsEvaluateur.EstDansSesHoraires(semaine, dateHeure);
        }

        public async Task<IReadOnlyCollection<JourTravailSet>> ChargerSemaineAsync(int employeId)
        {
            // A new context for each read, disposed once the list has been loaded.
            using var context = _dbContextFactory();
            return await context.Set<JourTravailSet>()
                .AsNoTracking()
                .Where(j => j.EmployeSetId == employeId)
                .ToListAsync();
        }
    }

    /// <summary>
    /// Évaluation pure de l'emploi du temps — factorisée pour rester testable sans base :
    /// charger les jours (service ci-dessus), passer la liste et l'instant à évaluer.
    /// </summary>
    public static class EmploiDuTempsEvaluateur
    {
        /// <summary>
        /// Évaluation de la plage d'horaires étendue — la plus permissive des deux définitions du domaine :
        /// <list type="bullet">
        ///   <item>aucun jour défini → libre (employé pas encore configuré) ;</item>
        ///   <item>sinon la présence sur la plage planifiée du jour compte, sans tolérance ;</item>
        ///   <item>les shifts de nuit passent minuit : leur queue matinale compte si la veille est planifiée.</item>
        /// </list>
        /// </summary>
        public static bool EstDansSesHoraires(IReadOnlyCollection<JourTravailSet> semaine, DateTime dateHeure)
        {
            // No schedule means free here, whereas EstEnPoste returns false for the same empty
            // list.
            if (semaine == null || semaine.Count == 0)
                return true;
            return EstEnPoste(semaine, dateHeure);
        }

        /// <summary>Évaluation « en poste » (les heures travaillées comptent), employés pourvus d'horaires seulement.</summary>
        public static bool EstEnPoste(IReadOnlyCollection<JourTravailSet> semaine, DateTime dateHeure)
        {
            if (semaine == null || semaine.Count == 0)
                return false;

            var time = dateHeure.TimeOfDay;

            // 1) Shifts du jour courant
            var aujourdHui = semaine.FirstOrDefault(j => j.Jour == dateHeure.DayOfWeek);
            if (aujourdHui != null)
            {
                if (EstDansShift(time, aujourdHui.Shift1Debut, aujourdHui.Shift1Fin)
                    || EstDansShift(time, aujourdHui.Shift2Debut, aujourdHui.Shift2Fin))
                    return true;
            }

            // 2) Queue matinale d'un shift de nuit de la veille : la veille est celle du
            // calendrier, pas l'entrée précédente dans la liste de la semaine
            var hier = semaine.FirstOrDefault(j => j.Jour == JourPrecedent(dateHeure.DayOfWeek));
            if (hier != null)
            {
                if (EstDansQueueDeNuit(time, hier.Shift1Debut, hier.Shift1Fin)
                    || EstDansQueueDeNuit(time, hier.Shift2Debut, hier.Shift2Fin))
                    return true;
            }

            return false;
        }

        /// <summary>Jour calendaire de la veille d'un jour de semaine.</summary>
        private static DayOfWeek JourPrecedent(DayOfWeek jour) =>
            (DayOfWeek)(((int)jour + 6) % 7);

        private static bool EstDansShift(TimeSpan time, TimeSpan? start, TimeSpan? end)
        {
            if (start == null || end == null)
                return false;

            // Both bounds are inclusive; equal start and end accept only that exact minute.
            if (start.Value <= end.Value)
            {
                return time >= start.Value && time <= end.Value;
            }
            else
            {
                // A shift that crosses midnight counts only its evening part on its own day.
                return time >= start.Value;
            }
        }

        private static bool EstDansQueueDeNuit(TimeSpan time, TimeSpan? start, TimeSpan? end)
        {
            // Only overnight shifts have a tail; a missing bound or a daytime shift gives nothing.
            if (start == null || end == null || start.Value <= end.Value)
                return false;
            return time <= end.Value; // pas de borne basse côté aujourd'hui matin
        }
    }
}
