using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Assistant.Corpus;
using DalvoNo.Modules.Assistant.Data;
using DalvoNo.Modules.Assistant.Services;
using DalvoNo.Modules.Assistant.Voice;
using DalvoNo.Modules.Principal;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DalvoNo.Modules.Assistant;

/// <summary>
/// Un message du fil de l'assistant. L'utilisateur a écrit la question ; l'assistant ajoute le texte,
/// les preuves et, quand il a trouvé l'écran en question, une proposition d'ouverture.
/// </summary>
public sealed class AssistantMessage : BindableBase
{
    /// <summary>
    /// Vrai pour la question de l'utilisateur, faux pour une réponse de l'assistant.
    /// </summary>
    public bool EstUtilisateur { get; init; }

    /// <summary>
    /// « Vous », « Assistant ».
    /// </summary>
    public string Auteur => (EstUtilisateur ? "Vous" : "Assistant") + (ViaTelephone ? " · 📱" : string.Empty);

    /// <summary>
    /// Vrai quand la question vient du téléphone (dictée vocale) : la réponse part vers le
    /// téléphone, l'étiquette le signale dans le fil.
    /// </summary>
    public bool ViaTelephone { get; set; }

    /// <summary>
    /// Texte du message — la question, ou la réponse de l'assistant.
    /// </summary>
    public string Texte { get; init; } = string.Empty;

    /// <summary>
    /// D'après la documentation et les chiffres — vide pour une question (ou une réponse d'avant le
    /// corpus rattaché).
    /// </summary>
    public string Sources { get; init; } = string.Empty;

    /// <summary>
    /// Vrai si le message s'appuie sur des sources à montrer.
    /// </summary>
    public bool ASources => !string.IsNullOrWhiteSpace(Sources);

    /// <summary>
    /// L'écran que l'assistant propose d'ouvrir — rien quand la réponse n'en a pas choisi.
    /// </summary>
    public EcranDoc? EcranPropose { get; init; }

    /// <summary>
    /// Une proposition d'ouverture n'a de sens que tant qu'aucun résultat ne l'a remplacée par un
    /// compte rendu — l'application peut avoir refusé d'ouvrir l'écran entre-temps, et le bouton ne
    /// se rejoue plus.
    /// </summary>
    public bool AProposition => EcranPropose != null && string.IsNullOrEmpty(Note);

    /// <summary>
    /// Libellé du bouton d'ouverture.
    /// </summary>
    public string LibelleBouton => EcranPropose != null ? $"Ouvrir « {EcranPropose.Libelle} »" : string.Empty;

    private string _note = string.Empty;

    /// <summary>
    /// Ce qu'a fait l'application sur la proposition (écran ouvert, ou raison de refus), et depuis
    /// les tâches, « Tâche créée : … ».
    /// </summary>
    public string Note
    {
        get => _note;
        set
        {
            // ANote and AProposition are derived from Note, so both are raised on every
            // assignment, even an unchanged one.
            SetProperty(ref _note, value);
            RaisePropertyChanged(nameof(ANote));
            RaisePropertyChanged(nameof(AProposition));
        }
    }

    /// <summary>
    /// Vrai quand un compte rendu est affiché sous la réponse.
    /// </summary>
    public bool ANote => !string.IsNullOrWhiteSpace(Note);

    /// <summary>
    /// La tâche que l'assistant propose de créer, prête à partir — rien sans une consigne
    /// opérationnelle et un destinataire qu'il a résolu sur la liste de l'officine.
    /// </summary>
    public Taches.NouvelleTache? TacheProposee { get; init; }

    /// <summary>
    /// Résumé lisible (« 📝 Tâche pour …, avant le jj/MM ») — vide sans proposition.
    /// </summary>
    public string ResumeTache { get; init; } = string.Empty;

    private bool _tacheCreee;

    /// <summary>
    /// Vrai quand la tâche proposée a été créée — une fois, depuis ce message.
    /// </summary>
    public bool TacheCreee
    {
        get => _tacheCreee;
        set
        {
            // AProposeTache depends on TacheCreee, so the task button hides as soon as creation
            // succeeds.
            SetProperty(ref _tacheCreee, value);
            RaisePropertyChanged(nameof(AProposeTache));
        }
    }

    /// <summary>
    /// Vrai quand le bouton de création de tâche se présente.
    /// </summary>
    public bool AProposeTache => TacheProposee != null && !TacheCreee;
}

/// <summary>
/// Onglet « Assistant » : l'utilisateur pose une question sur l'application, l'assistant y répond en
/// s'appuyant sur la documentation du corpus et, quand la question porte sur les données de la
/// pharmacie, sur les chiffres réels de la base ; il peut proposer d'ouvrir l'écran concerné.
/// </summary>
[SecureResource("Assistant")]
public class AssistantViewModel : BindableBase, IDisposable
{
    private readonly AssistantConversation _conversation;
    private readonly AssistantExecutor _executeur;
    private readonly CorpusStore _corpus;
    private AssistantPhoneServer? _serveur;

    public AssistantViewModel(AssistantConversation conversation, AssistantExecutor executeur, CorpusStore corpus)
    {
        _conversation = conversation;
        _executeur = executeur;
        _corpus = corpus;

        // Sending is disabled while a question is being processed or the box is blank. The
        // Question and IsBusy setters re-evaluate this.
        EnvoyerCommand = new DelegateCommand(async () => await EnvoyerAsync(), () => !IsBusy && !string.IsNullOrWhiteSpace(Question));
        OuvrirEcranCommand = new DelegateCommand<AssistantMessage>(OuvrirEcran);
        CreerTacheCommand = new DelegateCommand<AssistantMessage>(async m => await CreerTacheAsync(m));
        TelephoneCommand = new DelegateCommand(BasculerTelephone);

        // The greeting is an assistant message with non-blank text, so it is included in the
        // history sent with every question.
        Messages.Add(new AssistantMessage
        {
            Texte = _corpus.EstDisponible
                ? "Bonjour. Je réponds uniquement aux questions sur DalvoNo — par exemple « comment faire un avoir ? », " +
                  "« kifach n7al el caisse ? », « où voir les créances échues ? » ou « combien j'ai de paracétamol en stock ? ». " +
                  "Je m'appuie sur la documentation de l'application et sur les chiffres de votre officine, et je peux ouvrir l'écran concerné."
                : "La documentation de l'assistant est introuvable sur ce poste : je ne peux pas répondre. " +
                  "Signalez-le à l'administrateur via « Signaler un problème » dans la barre d'état.",
        });
    }

    public ObservableCollection<AssistantMessage> Messages { get; } = new();

    private string _question = string.Empty;

    /// <summary>
    /// La question en cours de rédaction.
    /// </summary>
    public string Question
    {
        get => _question;
        set { SetProperty(ref _question, value); EnvoyerCommand.RaiseCanExecuteChanged(); }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set { SetProperty(ref _isBusy, value); EnvoyerCommand.RaiseCanExecuteChanged(); }
    }

    public DelegateCommand EnvoyerCommand { get; }
    public DelegateCommand<AssistantMessage> OuvrirEcranCommand { get; }
    public DelegateCommand<AssistantMessage> CreerTacheCommand { get; }

    /// <summary>
    /// Affiche (ou masque) le QR de connexion du téléphone.
    /// </summary>
    public DelegateCommand TelephoneCommand { get; }

    private BitmapImage? _qrTelephone;

    /// <summary>
    /// QR affiché tant que le serveur d'écoute tourne — null quand éteint.
    /// </summary>
    public BitmapImage? QrTelephone
    {
        get => _qrTelephone;
        private set { SetProperty(ref _qrTelephone, value); RaisePropertyChanged(nameof(TelephoneActif)); }
    }

    /// <summary>
    /// Vrai tant que le QR du téléphone est affiché.
    /// </summary>
    public bool TelephoneActif => _qrTelephone is not null;

    private string _urlTelephone = string.Empty;

    /// <summary>
    /// URL encodée dans le QR — affichée aussi en texte (saisie à la main s'il faut).
    /// </summary>
    public string UrlTelephone
    {
        get => _urlTelephone;
        private set => SetProperty(ref _urlTelephone, value);
    }

    private string _etatTelephone = string.Empty;

    /// <summary>
    /// Consigne affichée sous le QR, ou la raison pour laquelle le téléphone est indisponible.
    /// </summary>
    public string EtatTelephone
    {
        get => _etatTelephone;
        private set => SetProperty(ref _etatTelephone, value);
    }

    /// <summary>
    /// Ouvre ou ferme le canal de questions dictées depuis le téléphone.
    /// </summary>
    private void BasculerTelephone()
    {
        // Acts as a toggle: a running server is stopped, and nothing else happens.
        if (_serveur is not null)
        {
            ArreterTelephone();
            return;
        }

        try
        {
            // The listening port is fixed. Any failure building or starting the server lands in
            // the catch below.
            _serveur = new AssistantPhoneServer(8098);
            // Subscribed before Demarrer, so a question arriving right after start already has a
            // handler.
            _serveur.QuestionRecue += OnQuestionTelephone;
            _serveur.Demarrer();

            QrTelephone = EnImage(DalvoNo.Core.VoiceCapture.QrCodeService.GeneratePng(_serveur.Url, 8));
            UrlTelephone = _serveur.Url;
            EtatTelephone = "Scannez avec le téléphone, puis dictez votre question. " +
                            "Le téléphone doit être sur le même Wi-Fi que ce poste.";
        }
        catch (Exception ex)
        {
            // Clears the half-started server and the QR first. The error text is set afterwards
            // because ArreterTelephone blanks EtatTelephone.
            ArreterTelephone();
            EtatTelephone = $"Question par téléphone indisponible : {ex.Message}";
        }
    }

    /// <summary>
    /// Coupe le serveur et efface le QR.
    /// </summary>
    private void ArreterTelephone()
    {
        if (_serveur is not null)
        {
            // Unsubscribed before disposal, so a late question cannot reach a view model that has
            // stopped the phone.
            _serveur.QuestionRecue -= OnQuestionTelephone;
            // Disposal errors are swallowed so the phone state is always reset to off.
            try { _serveur.Dispose(); } catch { }
            _serveur = null;
        }

        QrTelephone = null;
        UrlTelephone = string.Empty;
        EtatTelephone = string.Empty;
    }

    /// <summary>
    /// La question dictée arrive sur un fil du serveur ; tout le traitement repasse sur le thread
    /// graphique. Si une question est déjà en cours, le téléphone reçoit le message d'attente au
    /// lieu d'une réponse muette.
    /// </summary>
    private void OnQuestionTelephone(object? sender, QuestionTelephone question)
        => Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            // IsBusy is read on the UI thread, so a dictated question cannot run alongside one
            // typed at the desk.
            if (IsBusy)
            {
                _serveur?.PublierReponse("L'assistant traite déjà une question. Réessayez dans un instant.");
                return;
            }

            await TraiterAsync(question.Texte, viaTelephone: true);
        });

    /// <summary>
    /// Prépare la réponse pour le téléphone : quand l'assistant propose d'ouvrir un écran, la
    /// réponse indique quel écran ouvrir sur le poste.
    /// </summary>
    private static string PourLeTelephone(AssistantMessage message)
        => message.EcranPropose is null
            ? message.Texte
            : $"{message.Texte}\n\nSur le poste, ouvrez l'écran « {message.EcranPropose.Libelle} ».";

    private static BitmapImage EnImage(byte[] png)
    {
        var image = new BitmapImage();
        // OnLoad decodes the bytes during EndInit, so the stream can be disposed on return. Freeze
        // makes the image usable from any thread.
        using var flux = new System.IO.MemoryStream(png);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = flux;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async Task EnvoyerAsync()
    {
        // A question left empty by Trim is ignored. The IsBusy check also covers a command invoked
        // while busy.
        var question = Question.Trim();
        if (question.Length == 0 || IsBusy)
            return;

        // The box is cleared before the await, so the user can type the next question while the
        // answer is pending.
        Question = string.Empty;
        await TraiterAsync(question, viaTelephone: false);
    }

    /// <summary>
    /// Traite une question déjà sans blanc : la poste au fil (avec l'étiquette « via téléphone »
    /// quand elle vient d'une dictée), la consulte, affiche la réponse, et la renvoie au téléphone.
    /// </summary>
    private async Task TraiterAsync(string question, bool viaTelephone)
    {
        // The question is posted before IsBusy is set, so it appears in the thread at once.
        Messages.Add(new AssistantMessage { EstUtilisateur = true, Texte = question, ViaTelephone = viaTelephone });
        IsBusy = true;
        try
        {
            // This history already includes the question just added. Blank messages are skipped.
            var recentes = Messages.Where(m => !string.IsNullOrWhiteSpace(m.Texte))
                                   .Select(m => (m.Auteur, m.Texte)).ToList();
            var resultat = await _conversation.RepondreAsync(question, recentes);
            var reponse = Formater(resultat);
            // Copied onto the answer so its label shows that it went back to the phone.
            reponse.ViaTelephone = viaTelephone;
            Messages.Add(reponse);

            // Only phone questions are echoed back. The server may have been stopped while the
            // answer was computed.
            if (viaTelephone)
                _serveur?.PublierReponse(PourLeTelephone(reponse));
        }
        finally
        {
            // Runs even when RepondreAsync throws, so the send button never stays disabled.
            IsBusy = false;
        }
    }

    private AssistantMessage Formater(AssistantConversation.Resultat resultat)
    {
        // An error result short-circuits everything else and is shown as a plain assistant
        // message.
        if (resultat.Erreur is { } erreur)
            return new AssistantMessage { Texte = erreur };

        var reponse = resultat.Reponse;
        // A screen that is unknown, or that the executor will not open, yields no open button.
        var ecran = _corpus.Ecran(reponse.EcranAOuvrir);
        if (!_executeur.EstOuvrable(ecran))
            ecran = null; // l'IA a « inventé » un écran : pas de bouton fantôme

        var procedures = ProceduresReconnues(reponse.Procedures);
        (Taches.NouvelleTache? tache, string resume) = ResoudreTache(reponse.TacheACreer);

        // Out-of-scope detection sees the filtered procedures, screen and task, not the raw AI
        // output.
        if (AssistantScope.EstHorsPerimetre(reponse, procedures, resultat.Sources, resultat.Donnees, ecran, tache is not null))
            return new AssistantMessage
            {
                Texte = "Je ne réponds qu'aux questions sur DalvoNo : comment utiliser un écran, une " +
                        "procédure de l'officine, ou un chiffre de la pharmacie. Posez-moi par exemple " +
                        "« comment faire un avoir ? », « où voir les créances échues ? » ou « combien " +
                        "j'ai de paracétamol en stock ? ».",
            };

        // Falls back to a fixed sentence when the AI returns blank text, so a message is never
        // empty.
        var texte = string.IsNullOrWhiteSpace(reponse.Reponse)
            ? "Je n'ai pas de réponse documentée à cette question."
            : reponse.Reponse.Trim();

        return new AssistantMessage
        {
            Texte = texte,
            Sources = DecrireSources(procedures, resultat.Donnees),
            EcranPropose = ecran,
            TacheProposee = tache,
            ResumeTache = resume,
        };
    }

    /// <summary>
    /// Prépare la proposition de tâche : un titre utile, le droit de créer des tâches et un
    /// destinataire résolu sur la liste de l'officine.
    /// </summary>
    private (Taches.NouvelleTache? tache, string resume) ResoudreTache(TacheProposeeIA? p)
    {
        // No task is offered without a title or without permission to create tasks.
        if (p is null || string.IsNullOrWhiteSpace(p.Titre) || !_conversation.PeutCreerTaches)
            return (null, string.Empty);

        // If the recipient does not match the shop's employee list, no task is proposed.
        var destinataire = Taches.AssistantTaches.ResoudrePour(p.Pour, _conversation.EmployesConnus);
        if (destinataire is null)
            return (null, string.Empty);

        var echeance = Taches.AssistantTaches.LireEcheance(p.Echeance, DateTime.Now);
        // Priority is clamped to 0–2, so 5 becomes 2 and -1 becomes 0. Blank steps are dropped,
        // and at most 20 are kept.
        var tache = new Taches.NouvelleTache
        {
            Titre = p.Titre.Trim(),
            Consigne = p.Consigne,
            Destinataire = destinataire.Value,
            Echeance = echeance,
            Priorite = Math.Clamp(p.Priorite, 0, 2),
            Etapes = (p.Etapes ?? new())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Take(20)
                .ToList(),
            Origine = "IA",
        };

        // An employee id missing from the known list still gets a generic label instead of
        // failing.
        var pour = destinataire.Value.Genre switch
        {
            Taches.GenreDestinataire.Soi => "vous-même",
            Taches.GenreDestinataire.Employe
                => _conversation.EmployesConnus.FirstOrDefault(e => e.Id == destinataire.Value.Id)?.NomComplet ?? "un employé",
            _ => "l'équipe en poste",
        };
        // Produces, for example, « Ranger la réserve » pour vous-même, avant le dd/MM à HH:mm, 2
        // étape(s). Each optional part is left out when absent.
        var resume = $"« {tache.Titre} » pour {pour}"
                   + (echeance is DateTime e ? $", avant le {e:dd/MM à HH:mm}" : string.Empty)
                   + (tache.Etapes.Count > 0 ? $", {tache.Etapes.Count} étape(s)" : string.Empty);
        return (tache, resume);
    }

    /// <summary>
    /// Crée la tâche proposée au nom de l'utilisateur connecté, et étiquette le message de ce
    /// qu'elle est devenue.
    /// </summary>
    private async Task CreerTacheAsync(AssistantMessage message)
    {
        // Guards against a second creation from the same message, for example a double click.
        if (message?.TacheProposee is null || message.TacheCreee)
            return;

        try
        {
            // The connected user is resolved at creation time, so the task is attributed to
            // whoever is logged in now.
            var securite = ContainerLocator.Container.Resolve<DalvoNo.Core.Security.Services.ISecurityService>();
            await new Taches.TachesService().CreerAsync(message.TacheProposee,
                                                        Taches.ActeurTache.Depuis(securite));
            // The flag is set before Note is written, so the task button hides before the summary
            // appears.
            message.TacheCreee = true;
            message.Note = "Tâche créée : " + message.ResumeTache
                         + ". Suivi : Employés ▸ Tâches de l'officine.";
        }
        catch (Exception ex)
        {
            // GetBaseException shows the innermost cause, not a wrapper message.
            message.Note = $"La tâche n'a pas pu être créée : {ex.GetBaseException().Message}";
        }
    }

    private List<ProcedureDoc> ProceduresReconnues(IEnumerable<string> ids)
        => (ids ?? Array.Empty<string>()).Select(_corpus.Procedure).Where(p => p is not null).Cast<ProcedureDoc>().ToList();

    private static string DecrireSources(IReadOnlyCollection<ProcedureDoc> procedures, ResultatDonnees? donnees)
    {
        var lignes = new List<string>();
        if (procedures.Count > 0)
            lignes.Add("D'après " + string.Join(" · ", procedures.Select(p => $"{p.Id} — {p.Titre}")));
        if (donnees is not null)
            lignes.Add("Chiffres lus en base : " + donnees.Titre + (string.IsNullOrWhiteSpace(donnees.Note) ? string.Empty : " — " + donnees.Note));
        // Returns an empty string when there are no procedures and no data, so ASources becomes
        // false.
        return string.Join("\n", lignes);
    }

    /// <summary>
    /// Ouvre l'écran proposé dans un onglet et réécrit la note du message avec le résultat.
    /// </summary>
    private void OuvrirEcran(AssistantMessage? message)
    {
        if (message?.EcranPropose is null)
            return;

        // A null result means the screen was opened. Any other value is the refusal reason shown
        // as the note.
        var refus = _executeur.Ouvrir(message.EcranPropose);
        message.Note = refus ?? $"Écran « {message.EcranPropose.Libelle} » ouvert dans un nouvel onglet.";
    }

    public void Dispose()
    {
        ArreterTelephone();
    }

    /// <summary>
    /// Ouvre l'onglet « Assistant » dans la région des onglets, en passant par le Dispatcher.
    /// </summary>
    private static void OuvrirAssistant()
    {
        // Navigation is marshalled to the UI thread, so the command can be triggered from any
        // thread.
        Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "AssistantView"));
    }

    /// <summary>
    /// Visible and executable only with Read permission on the "Assistant" resource.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(OuvrirAssistant)
    {
        Caption = "Assistant",
        ToolTip = "Pose une question sur l'application et ouvre l'écran concerné",
        Icon1Path = "pack://application:,,,/Ressources/Icons/AcceuilSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/AcceuilSidebar2.png",
        Resource = "Assistant",
        Action = "Read",
    };
}
