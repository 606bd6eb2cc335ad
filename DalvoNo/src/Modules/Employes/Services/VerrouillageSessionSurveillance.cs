/*
 * Decides when to lock the session. It keeps a snapshot of the employee in session, reloaded on
 * each EmployeChangedPubSubEvent, and the instant of the last activity. DoitVerrouiller locks when
 * the inactivity delay from the parameters has passed, or when the employee is blocked outside
 * working hours and the given instant falls outside that employee's week.
 */
using Prism.Events;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;

namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// Suit l'employé en session (EmployeChangedPubSubEvent) et dit quand verrouiller :
	/// délai d'inactivité des paramètres dépassé, ou employé bloqué hors horaires sorti de
	/// son emploi du temps.
	/// </summary>
	public class VerrouillageSessionSurveillance : IVerrouillageSessionSurveillance
    {
        private readonly IEmploiDuTempsService _emploiDuTemps;
        /// <summary>
        /// Starts at construction time, so inactivity is counted from the moment the service is
        /// created until the first activity or session change.
        /// </summary>
        private DateTime _derniereActivite = DateTime.Now;

        public EtatSessionSurveillee Etat { get; private set; } = new() { Semaine = Array.Empty<JourTravailSet>() };

        public VerrouillageSessionSurveillance(IEventAggregator ea, IEmploiDuTempsService emploiDuTemps)
        {
            _emploiDuTemps = emploiDuTemps;
            // The async lambda makes this subscription fire-and-forget, so Etat is replaced only
            // after the week has loaded, not when the event is raised.
            ea.GetEvent<EmployeChangedPubSubEvent>().Subscribe(async a => await ActualiserAsync(a.Employe));
        }

        public async Task ActualiserAsync(EmployeSet employe)
        {
            // With no employee there is no schedule to load, and the week stays empty.
            var semaine = employe == null
                ? Array.Empty<JourTravailSet>()
                : await _emploiDuTemps.ChargerSemaineAsync(employe.Id);
            // Etat is replaced as a whole object rather than changed field by field, so
            // DoitVerrouiller, which copies it once, never sees fields from two different
            // sessions.
            Etat = new EtatSessionSurveillee
            {
                SessionEmploye = employe != null,
                BloquerHorsHoraires = employe?.BloquerPinHorsHoraires ?? false,
                Semaine = semaine,
                DelaiInactivite = TimeSpan.FromMinutes(Math.Max(0, ParametresCache.Current.VerrouillageInactiviteMinutes)),
            };
            // Every change of employee resets the idle clock, so a new session never starts
            // already expired.
            _derniereActivite = DateTime.Now;
        }

        public void SignalerActivite(DateTime instant)
        {
            // The instant only moves forward; an older instant reported late cannot make the
            // session look idle.
            if (instant > _derniereActivite)
                _derniereActivite = instant;
        }

        public bool DoitVerrouiller(DateTime maintenant)
        {
            var etat = Etat;
            // 0 minute : verrouillage d'inactivité désactivé.
            if (etat.DelaiInactivite > TimeSpan.Zero && maintenant - _derniereActivite >= etat.DelaiInactivite)
                return true;
            // Example: with a 5-minute delay and last activity at 10:00, a check at 10:05 returns
            // true from the test above. Otherwise, this line locks only an employee session
            // flagged for blocking whose week does not cover the given instant.
            return etat.SessionEmploye && etat.BloquerHorsHoraires
                && !EmploiDuTempsEvaluateur.EstDansSesHoraires(etat.Semaine, maintenant);
        }
    }
}
