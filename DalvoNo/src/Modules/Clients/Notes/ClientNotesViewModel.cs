/*
 * The view model behind the client notes window. ChargerAsync loads a client's name, written notes
 * and voice notes from the repository into two observable collections. Prism commands bound by the
 * window add or delete notes, play voice notes, and record new ones with either the local
 * microphone or a phone capture service. Every successful change raises NotesModifiees with the
 * client id so listeners can refresh. Loads and saves remember the client id they started with and
 * drop their results if ClientId has changed by the time they finish, and Dispose stops playback,
 * recording, the timer and the capture server.
 */
using Prism.Commands;
using Prism.Mvvm;

using DalvoNo.Core.VoiceCapture;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

using DalvoNo.Infrastructure.Media;

using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Sorties.Instances.VoiceNotes;

using DalvoNo.Models;

namespace DalvoNo.Modules.Clients.Notes;

/// <summary>Une note écrite, prête à l'affichage.</summary>
public class ClientNoteItem
{
    public int Id { get; init; }

    public string Texte { get; init; } = string.Empty;

    public string Entete { get; init; } = string.Empty;

    /// <summary>
    /// The header is the creation time in the dd/MM/yyyy HH:mm pattern, followed by " · " and the
    /// author only when the author is not blank, so an authorless note shows just the timestamp.
    /// </summary>
    public static ClientNoteItem From(ClientNoteSet n) => new()
    {
        Id = n.Id,
        Texte = n.Texte,
        Entete = string.IsNullOrWhiteSpace(n.Auteur)
            ? n.CreeLe.ToString("dd/MM/yyyy HH:mm")
            : $"{n.CreeLe:dd/MM/yyyy HH:mm} · {n.Auteur}",
    };
}

/// <summary>
/// Notes client : notes écrites et notes vocales, enregistrées avec le micro du poste
/// ou reçues depuis un téléphone.
/// </summary>
public class ClientNotesViewModel : BindableBase, IDisposable
{
    /// <summary>Port d'écoute de la capture téléphone.</summary>
    private const int PortCaptureTelephone = 8095;

    private readonly ClientNotesRepository _repository;
    /// <summary>
    /// Playback and microphone recorder belong to this view model alone and are stopped in Dispose
    /// when the window closes.
    /// </summary>
    private readonly VoiceNotePlaybackController _lecture = new();
    private readonly MicroEnregistreur _micro = new();
    /// <summary>
    /// Exists only while a microphone recording is shown on screen; ArreterHorlogeMicro stops it
    /// and sets it back to null.
    /// </summary>
    private DispatcherTimer? _horlogeMicro;
    /// <summary>
    /// Controller and capture view model are created on the first phone request and then reused for
    /// every later client.
    /// </summary>
    private VoiceCaptureController? _captureController;
    private VoiceCaptureViewModel? _captureViewModel;
    private string? _erreur;
    private bool _enregistrementEnCours;
    private bool _telephoneVisible;

    public ClientNotesViewModel(ClientNotesRepository repository)
    {
        _repository = repository;

        // CanExecute is requeried each time NouvelleNote raises PropertyChanged, so the add button
        // follows the text box.
        AjouterNoteCommand = new DelegateCommand(async () => await AjouterNoteAsync(), () => PeutAjouter)
            .ObservesProperty(() => NouvelleNote);
        SupprimerNoteCommand = new DelegateCommand<ClientNoteItem>(async n => await SupprimerNoteAsync(n));
        SupprimerNoteVocaleCommand = new DelegateCommand<VoiceNoteListItem>(async n => await SupprimerNoteVocaleAsync(n));
        // The play, stop and speed commands hand the clicked item straight to the playback
        // controller.
        LireNoteVocaleCommand = new DelegateCommand<VoiceNoteListItem>(_lecture.PlayOrPause);
        ArreterNoteVocaleCommand = new DelegateCommand<VoiceNoteListItem>(_ => _lecture.Stop());
        VitesseNoteVocaleCommand = new DelegateCommand<VoiceNoteListItem>(_lecture.CyclerVitesse);
        // MicroDisponible is fixed once at construction, so a post without a microphone keeps this
        // command disabled.
        MicroCommand = new DelegateCommand(BasculerMicro, () => MicroDisponible)
            .ObservesProperty(() => MicroDisponible);
        TelephoneCommand = new DelegateCommand(async () => await BasculerTelephoneAsync());

        // AucuneNote is computed from both collections, so it is raised by hand whenever either
        // collection changes.
        NotesEcrites.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(AucuneNote));
        NotesVocales.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(AucuneNote));
    }

    /// <summary>Boîte de confirmation, branchée par la fenêtre — le ViewModel reste sans dépendance UI.</summary>
    public Func<string, bool> Confirmer { get; set; } = _ => true;

    public ObservableCollection<ClientNoteItem> NotesEcrites { get; } = [];

    public ObservableCollection<VoiceNoteListItem> NotesVocales { get; } = [];

    /// <summary>
    /// Stays 0 until the first ChargerAsync call, and PeutAjouter refuses to add a note while it is
    /// 0.
    /// </summary>
    public int ClientId { get; private set; }

    private string _nomClient = string.Empty;
    public string NomClient
    {
        get => _nomClient;
        private set => SetProperty(ref _nomClient, value);
    }

    public bool AucuneNote => NotesEcrites.Count == 0 && NotesVocales.Count == 0;

    private string _nouvelleNote = string.Empty;
    public string NouvelleNote
    {
        get => _nouvelleNote;
        set => SetProperty(ref _nouvelleNote, value);
    }

    private bool PeutAjouter => !string.IsNullOrWhiteSpace(NouvelleNote) && ClientId > 0;

    public int TexteMax => ClientNoteSet.TexteMax;

    public string? Erreur
    {
        get => _erreur;
        private set => SetProperty(ref _erreur, value);
    }

    /// <summary>La liste des notes a changé : la fiche recolore son bouton.</summary>
    public event Action<int>? NotesModifiees;

    /// <summary>
    /// Vrai quand un micro est présent sur ce poste ; sinon le bouton micro reste désactivé et
    /// l'enregistrement passe par le téléphone.
    /// </summary>
    public bool MicroDisponible { get; } = MicroEnregistreur.MicroDisponible;

    public bool EnregistrementEnCours
    {
        get => _enregistrementEnCours;
        private set => SetProperty(ref _enregistrementEnCours, value);
    }

    /// <summary>
    /// Shown as minutes:seconds and reset to "0:00" at each new recording.
    /// </summary>
    private string _dureeEnregistrement = "0:00";
    public string DureeEnregistrement
    {
        get => _dureeEnregistrement;
        private set => SetProperty(ref _dureeEnregistrement, value);
    }

    public string MicroInfobulle => MicroDisponible
        ? "Enregistrer une note avec le micro de ce poste (cliquer à nouveau pour terminer)"
        : "Aucun micro détecté sur ce poste — utilisez le téléphone";

    public VoiceCaptureViewModel? CaptureViewModel
    {
        get => _captureViewModel;
        private set => SetProperty(ref _captureViewModel, value);
    }

    public bool TelephoneVisible
    {
        get => _telephoneVisible;
        private set => SetProperty(ref _telephoneVisible, value);
    }

    public DelegateCommand AjouterNoteCommand { get; }

    public DelegateCommand<ClientNoteItem> SupprimerNoteCommand { get; }

    public DelegateCommand<VoiceNoteListItem> SupprimerNoteVocaleCommand { get; }

    public DelegateCommand<VoiceNoteListItem> LireNoteVocaleCommand { get; }

    public DelegateCommand<VoiceNoteListItem> ArreterNoteVocaleCommand { get; }

    public DelegateCommand<VoiceNoteListItem> VitesseNoteVocaleCommand { get; }

    public DelegateCommand MicroCommand { get; }

    public DelegateCommand TelephoneCommand { get; }

    /// <summary>
    /// Charge (ou recharge) un client. Au changement de client, arrête la lecture, annule
    /// l'enregistrement micro en cours et replie le workflow téléphone.
    /// </summary>
    public async Task ChargerAsync(int clientId)
    {
        // Loading the same client again counts as a refresh, so the draft in NouvelleNote and any
        // recording or phone session are kept.
        if (clientId != ClientId)
        {
            _lecture.Stop();
            if (_micro.EnCours)
            {
                _micro.Annuler();
            }

            ReplierTelephone();
            NouvelleNote = string.Empty;
        }

        // ClientId is set before the awaits so that a newer call can overwrite it and the check
        // after the queries can notice.
        ClientId = clientId;
        Erreur = null;

        try
        {
            var nom = await _repository.GetNomClientAsync(clientId);
            var ecrites = await _repository.GetNotesAsync(clientId);
            var vocales = await _repository.GetNotesVocalesAsync(clientId);

            // Example: a load for client 5 is still waiting when a load for client 7 sets ClientId
            // to 7; once the queries for 5 finish, 5 differs from 7 and their results are
            // discarded.
            if (clientId != ClientId)
            {
                return; // un autre client a été demandé pendant le chargement
            }

            // A client without a name is shown as "Client #" followed by its id.
            NomClient = nom ?? $"Client #{clientId}";

            NotesEcrites.Clear();
            foreach (var n in ecrites)
            {
                NotesEcrites.Add(ClientNoteItem.From(n));
            }

            // Playback is stopped again here because the items it could be playing are about to be
            // replaced.
            _lecture.Stop(); // la liste des notes vocales est reconstruite
            NotesVocales.Clear();
            foreach (var n in vocales)
            {
                NotesVocales.Add(VoiceNoteListItem.From(n));
            }
        }
        catch (Exception ex)
        {
            // On failure neither collection is cleared, so the lists keep whatever they held
            // before this call.
            Erreur = $"Notes illisibles : {ex.Message}";
        }
    }

    /// <summary>
    /// Reloads only the voice notes after a recording, using the same captured-id check as
    /// ChargerAsync.
    /// </summary>
    private async Task RechargerVocalesAsync()
    {
        var clientId = ClientId;
        var vocales = await _repository.GetNotesVocalesAsync(clientId);

        if (clientId != ClientId)
        {
            return;
        }

        _lecture.Stop();
        NotesVocales.Clear();
        foreach (var n in vocales)
        {
            NotesVocales.Add(VoiceNoteListItem.From(n));
        }
    }

    private async Task AjouterNoteAsync()
    {
        if (!PeutAjouter)
        {
            return;
        }

        try
        {
            // The note's author is the configured name of this post, or the machine name when that
            // is blank.
            var auteur = PosteContext.Poste?.NomPC;
            if (string.IsNullOrWhiteSpace(auteur))
            {
                auteur = Environment.MachineName;
            }

            var set = await _repository.AjouterNoteAsync(ClientId, NouvelleNote, auteur);

            // The saved note is placed at the top of the list rather than reloading the whole
            // list.
            NotesEcrites.Insert(0, ClientNoteItem.From(set));
            NouvelleNote = string.Empty;
            Erreur = null;

            NotesModifiees?.Invoke(ClientId);
        }
        catch (Exception ex)
        {
            Erreur = $"Note non enregistrée : {ex.Message}";
        }
    }

    private async Task SupprimerNoteAsync(ClientNoteItem? note)
    {
        if (note is null)
        {
            return;
        }

        // The confirmation quotes the full note text so the operator can see what will be deleted.
        if (!Confirmer("Supprimer cette note ?\n\n« " + note.Texte + " »"))
        {
            return;
        }

        try
        {
            await _repository.SupprimerNoteAsync(note.Id);
            NotesEcrites.Remove(note);
            NotesModifiees?.Invoke(ClientId);
        }
        catch (Exception ex)
        {
            Erreur = $"Suppression impossible : {ex.Message}";
        }
    }

    private async Task SupprimerNoteVocaleAsync(VoiceNoteListItem? note)
    {
        if (note is null)
        {
            return;
        }

        if (!Confirmer($"Supprimer la note vocale du {note.TimeText} ({note.DurationText}) ?"))
        {
            return;
        }

        try
        {
            // Playback stops first so that the note being deleted is not still playing.
            _lecture.Stop();
            await _repository.SupprimerNoteVocaleAsync(note.Id);
            NotesVocales.Remove(note);
            NotesModifiees?.Invoke(ClientId);
        }
        catch (Exception ex)
        {
            Erreur = $"Suppression impossible : {ex.Message}";
        }
    }

    /// <summary>
    /// Saves under the client id passed in, even if another client is now on screen. The list is
    /// reloaded only when that client is still the one shown, while NotesModifiees is raised in
    /// every case.
    /// </summary>
    private async Task EnregistrerVocalesAsync(int clientId, IReadOnlyList<byte[]> wavs)
    {
        try
        {
            await _repository.AjouterNotesVocalesAsync(clientId, wavs);

            if (clientId == ClientId)
            {
                await RechargerVocalesAsync();
            }

            Erreur = null;
            NotesModifiees?.Invoke(clientId);
        }
        catch (Exception ex)
        {
            Erreur = $"Note vocale non enregistrée : {ex.Message}";
        }
    }

    private void BasculerMicro()
    {
        // A second click stops the recording, and the WAV then reaches the callback given to
        // Demarrer.
        if (_micro.EnCours)
        {
            _micro.Arreter();
            return;
        }

        _lecture.Stop();

        // Captured now so the recording is saved for the client it was started on.
        var clientId = ClientId;
        try
        {
            // The callback is sent through the UI dispatcher because it touches bound properties
            // and the collections.
            _micro.Demarrer(wav =>
                Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    ArreterHorlogeMicro();
                    await EnregistrerVocalesAsync(clientId, [wav]);
                })));
        }
        catch (Exception ex)
        {
            Erreur = $"Micro inaccessible : {ex.Message}";
            return;
        }

        EnregistrementEnCours = true;
        DureeEnregistrement = "0:00";
        // The display refreshes every 250 ms; for example 95 seconds gives 1 minute and 35
        // seconds, shown as "1:35".
        _horlogeMicro = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _horlogeMicro.Tick += (_, _) =>
        {
            var duree = _micro.Duree;
            DureeEnregistrement = $"{(int)duree.TotalMinutes}:{duree.Seconds:D2}";

            if (!_micro.EnCours) // l'enregistreur s'est arrêté tout seul : durée maximale atteinte
            {
                ArreterHorlogeMicro();
            }
        };
        _horlogeMicro.Start();
    }

    private void ArreterHorlogeMicro()
    {
        // Safe to call more than once, since it only stops the timer if one exists.
        _horlogeMicro?.Stop();
        _horlogeMicro = null;
        EnregistrementEnCours = false;
    }

    private async Task BasculerTelephoneAsync()
    {
        // Clicking the phone button again folds the panel and stops the capture server.
        if (TelephoneVisible)
        {
            ReplierTelephone();
            return;
        }

        try
        {
            if (_captureViewModel is null)
            {
                // The service listens on PortCaptureTelephone and shows the given title and
                // instructions on the phone.
                var service = new VoiceCaptureService(
                    PortCaptureTelephone,
                    "Note client",
                    "Enregistrez vos messages, puis envoyez-les au PC.");

                _captureController = new VoiceCaptureController(service);
                CaptureViewModel = new VoiceCaptureViewModel(_captureController);
                // ClientId is read when the recordings arrive, so they are saved to whichever
                // client is loaded at that moment. Unwrap makes the handler wait for the inner
                // save task.
                CaptureViewModel.RecordingsReady += async (_, args) =>
                    await Application.Current.Dispatcher
                        .InvokeAsync(() => EnregistrerVocalesAsync(ClientId, [.. args.Recordings]))
                        .Task.Unwrap();
            }

            // The panel is shown before StartAsync, and the catch block hides it again if starting
            // fails.
            TelephoneVisible = true;
            await CaptureViewModel.StartAsync();
        }
        catch (Exception ex)
        {
            TelephoneVisible = false;
            Erreur = $"Capture téléphone indisponible : {ex.Message}";
        }
    }

    /// <summary>
    /// Called by ChargerAsync on a client change. It stops the controller but keeps it for reuse.
    /// </summary>
    public void ReplierTelephone()
    {
        if (!TelephoneVisible)
        {
            return;
        }

        TelephoneVisible = false;
        _captureController?.Stop();
    }

    /// <summary>Fermeture de la fenêtre : plus de lecture ni de serveur qui traînent.</summary>
    public void Dispose()
    {
        _lecture.Stop();
        // The recorder's Dispose cancels, so an unfinished recording is discarded instead of
        // saved.
        _micro.Dispose();
        // Also resets EnregistrementEnCours, because the cancelled recording never reaches the
        // callback that normally does it.
        ArreterHorlogeMicro();
        _captureController?.Stop();
    }
}
