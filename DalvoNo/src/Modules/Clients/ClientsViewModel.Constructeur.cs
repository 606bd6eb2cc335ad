/*
 * Wires the client file screen. The base gets the repository, `Id` as key, the foreign-key cache
 * and a search view model built from the DbContext factory with the clients' fixed criteria. Two
 * foreign-key loaders, for wilayas and dairas, are built from the same cache, and each reports
 * property changes to its own handler. The commands cover ID-card scanning, family relations,
 * balance adjustment and duplicate merging. Relations, adjustment and merging each carry a
 * "Clients" permission pair listed in `CustomPermissionActions`.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Clients.Relations;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace DalvoNo.Modules.Clients;

public partial class ClientsViewModel
{
    public ClientsViewModel(ClientsRepository clientsRepository,
                            Repository<OperationCaisseSet> operationsRepository,
                            OperationsCaisseViewModel operationsCaisse,
                            ClientRelationsRepository relationsRepository,
                            IDialogService dialogService,
                            ICriticalActionGate criticalActionGate,
                            Func<DbContext> dbContextFactory,
                            IForeignKeyCacheService foreignKeyCacheService)
        : base(clientsRepository, c => c.Id, foreignKeyCacheService: foreignKeyCacheService,
            searchViewModel: new SearchViewModel<ClientSet>(dbContextFactory, new ClientsFixedCriterionDefinitionFactory()))
    {
        _clientsRepository = clientsRepository;
        _operationsRepository = operationsRepository;
        _operationsCaisse = operationsCaisse;
        _relationsRepository = relationsRepository;
        _dialogService = dialogService;
        _gate = criticalActionGate;
        // The DbContext factory is passed to the search view model above and also kept for this
        // class's own use.
        _dbContextFactory = dbContextFactory;

        // Wilayas are ordered by `Id`, while dairas below are ordered by `Nom`. Both loaders
        // display `Nom`.
        fkLoader = ForeignKeyLoaderFactory.CreateFromSource<WilayaSet>(foreignKeyCacheService, w => w.Nom, q => q.OrderBy(w => w.Id));
        // Subscribing right after creation lets the handler see every later change the loader
        // raises.
        fkLoader.PropertyChanged += OnWilayasLoaderPropertyChanged;
        fkLoader2 = ForeignKeyLoaderFactory.CreateFromSource<DairaSet>(foreignKeyCacheService, d => d.Nom, q => q.OrderBy(d => d.Nom));
        fkLoader2.PropertyChanged += OnDairasLoaderPropertyChanged;

        // Card scanning is a plain `DelegateCommand` with no permission pair, unlike the relations
        // and adjustment commands below.
        ScanCniCommand = new DelegateCommand(ScannerCni);
        RelationsFamilialesCommand = new AppCommand<ClientSet>(async c => await RelationsFamilialesAction(c))
        {
            Caption = "Relations familiales…",
            Resource = "Clients",
            Action = "GererRelations"
        };
        AjusterSoldeCommand = new AppCommand<ClientSet>(async c => await AjusterSoldeAction(c))
        {
            Caption = "Ajuster le solde…",
            Resource = "Clients",
            Action = "AjusterSolde"
        };

        // The primary button is the base `NouveauCommand`, so it starts a new client record.
        PrimaryCommand = NouveauCommand;
        // The merge command takes no row parameter and is gated by ("Clients", "Fusionner").
        SecondaryCommands =
        [
            new AppCommand(async () => await FusionnerClientsAction())
            {
                Caption = "Fusionner des doublons…",
                Resource = "Clients",
                Action = "Fusionner"
            },
        ];

        // La consultation d'une ligne recharge la fiche complète (mouvements, traitements, famille).
        DisplayEntity = new DelegateCommand<object>(async o =>
        {
            // The command accepts any object. Anything that is not a `ClientSet`, including null,
            // is ignored without error.
            if (o is ClientSet client) await ConsultEntityAction(client);
        });
    }
}
