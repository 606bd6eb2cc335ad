using Microsoft.EntityFrameworkCore;
using Npgsql;
using Prism.Events;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using System;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    /// <summary>
    /// Annule une opération du journal de caisse par contrepassation.
    /// </summary>
    public partial class AnnulationOperationCaisseService
    {
        public AnnulationOperationCaisseService(
            Func<DbContext> dbFactory,
            Repository<OperationCaisseSet> repository,
            ISecurityService security,
            ICriticalActionGate gate,
            IEventAggregator eventAggregator)
        {
            _dbFactory = dbFactory;
            _repository = repository;
            _security = security;
            _gate = gate;
            _eventAggregator = eventAggregator;
        }

        private const string Titre = "Annuler une opération de caisse";

        private readonly Func<DbContext> _dbFactory;
        private readonly Repository<OperationCaisseSet> _repository;
        private readonly ISecurityService _security;
        private readonly ICriticalActionGate _gate;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Droit d'annuler une opération de caisse (toujours accordé sans service de sécurité).
        /// </summary>
        public bool PeutAnnuler() => _security == null
            || _security.CanExecute("JournalOperationsCaisse", "Annuler");

        /// <summary>
        /// Les droits ont changé : les boutons se réévaluent.
        /// </summary>
        public event EventHandler? DroitsModifies
        {
            add { if (_security != null) _security.SecurityChanged += value; }
            remove { if (_security != null) _security.SecurityChanged -= value; }
        }

        /// <summary>
        /// Publie l'annulation de l'opération <paramref name="operationId"/>.
        /// </summary>
        private void Annoncer(int operationId) => _eventAggregator?.GetEvent<OperationCaisseAnnuleeEvent>().Publish(operationId);

        /// <summary>
        /// Violation de l'index unique sur l'opération annulée : l'opération a déjà été
        /// annulée. Parcourt toute la chaîne d'exceptions, EF enveloppant la
        /// <see cref="PostgresException"/>.
        /// </summary>
        private static bool EstDoubleAnnulation(Exception ex)
        {
            for (Exception? exc = ex; exc != null; exc = exc.InnerException)
                if (exc is PostgresException { SqlState: "23505" } pg
                    && pg.ConstraintName == "IX_OperationCaisseSet_OperationAnnuleeId")
                    return true;
            return false;
        }
    }
}
