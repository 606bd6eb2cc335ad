using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions
{
    public partial class SessionViewModel
    {
        /// <summary>
        /// Instance unique (singleton du module) : elle devient <see cref="Current"/> et reprend
        /// la session restée ouverte sur la caisse de ce poste.
        /// </summary>
        public SessionViewModel(SessionRepository sessionRepository,
                                Repository<PosteSet> postesRepository,
                                Repository<EmployeSet> employesRepository,
                                IDialogService dialogService,
                                ISecurityService securityService,
                                ICriticalActionGate criticalActionGate)
            : base(sessionRepository, s => s.Id)
        {
            _sessionRepository = sessionRepository;
            _postesRepository = postesRepository;
            _employesRepository = employesRepository;
            _dialogService = dialogService;
            _securityService = securityService;
            _gate = criticalActionGate;

            OuvrirSessionCommand = new AppCommand(OuvrirSessionAction)
            {
                Caption = "Ouvrir la caisse",
                ToolTip = "Ouvre une session de caisse avec le fond compté",
                Resource = "JournalCaisses",
                Action = "Ouvrir"
            };
            CloturerSessionCommand = new AppCommand(CloturerSessionAction)
            {
                Caption = "Clôturer la caisse",
                ToolTip = "Clôture la session de caisse par un comptage à l'aveugle",
                Resource = "JournalCaisses",
                Action = "Fermer"
            };
            AfterNouveau += OnNouveauCommandExecuted;
            // La session enregistrée devient la session affichée et la session courante.
            AfterValiderNouveau += OnEntitySelectedInGrid;
            Current = this;

            if (PosteContext.IsRattache)
            {
                RafraichirSessionPartagee();
                DemarrerSurveillanceSessionPartagee();
            }
            else if (PosteContext.Poste is { } poste)
            {
                // Session laissée ouverte (fermeture du programme, panne) : elle est reprise.
                var ouverte = _repository.GetAll(e => e.PosteSetId == poste.Id && e.DateCloture == null).FirstOrDefault();
                DisplayedEntity = ouverte;
                PrincipalViewModel.SessionCaisse = ouverte;
            }
        }
    }
}
