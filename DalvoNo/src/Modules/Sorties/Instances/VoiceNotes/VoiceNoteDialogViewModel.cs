/*
 * Prism dialog for the voice notes of one sortie. On opening it reads the sortie id and client
 * name from the parameters, loads the saved notes, then starts capture. Each batch of recordings
 * raised by the capture view model is saved under that id, and the list is reloaded. Deleting a
 * note asks for confirmation first. Closing stops both playback and capture.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.VoiceCapture;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Modules.Core.MessageBoxViews;

namespace DalvoNo.Modules.Sorties.Instances.VoiceNotes;

public class VoiceNoteDialogViewModel : BindableBase, IDialogAware
{
    private readonly VoiceCaptureController _controller;
    private readonly VoiceCaptureViewModel _captureViewModel;
    private readonly VoiceNoteRepository _repository;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Set from the dialog parameters, and every load and save uses it; while it is 0 no notes are
    /// loaded.
    /// </summary>
    private int _sortieVenteChifaId;
    /// <summary>
    /// One playback controller per dialog, shared by the play, stop and speed commands below.
    /// </summary>
    private readonly VoiceNotePlaybackController _playback = new();

    public string Title => "Notes vocales";

    public event Action<IDialogResult>? RequestClose;

    public VoiceCaptureViewModel CaptureViewModel => _captureViewModel;

    public ObservableCollection<VoiceNoteListItem> SavedNotes { get; } = [];

    private int _instanceId;
    private string _clientName = string.Empty;

    public int InstanceId { get => _instanceId; private set => SetProperty(ref _instanceId, value); }
    public string ClientName { get => _clientName; private set => SetProperty(ref _clientName, value); }

    /// <summary>
    /// Each read of these properties builds a new DelegateCommand; the commands keep no state
    /// beyond their delegate.
    /// </summary>
    public DelegateCommand CloseCommand => new(() => RequestClose?.Invoke(new DialogResult(ButtonResult.OK)));
    public DelegateCommand<VoiceNoteListItem> DeleteNoteCommand => new(DeleteNote);
    // lecture, arrêt et vitesse — voir VoiceNotePlaybackController
    public DelegateCommand<VoiceNoteListItem> PlayNoteCommand => new(_playback.PlayOrPause);
    /// <summary>
    /// The row's item is ignored because Stop takes no argument.
    /// </summary>
    public DelegateCommand<VoiceNoteListItem> StopNoteCommand => new(_ => _playback.Stop());
    public DelegateCommand<VoiceNoteListItem> VitesseNoteCommand => new(_playback.CyclerVitesse);

    public VoiceNoteDialogViewModel(VoiceNoteRepository repository, IDialogService dialogService)
    {
        _repository = repository;
        _dialogService = dialogService;
        // Capture runs through a service created here with its own settings and texts; new
        // recordings come back through RecordingsReady.
        _controller = new VoiceCaptureController(new VoiceCaptureService(8091, "Note vocale",
            "Enregistrez vos messages, puis envoyez-les au PC."));
        _captureViewModel = new VoiceCaptureViewModel(_controller);
        _captureViewModel.RecordingsReady += OnRecordingsReady;
    }

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
        _playback.Stop();
        _controller.Stop();
    }

    /// <summary>
    /// Async void because the interface method returns void; the notes are loaded before capture
    /// starts.
    /// </summary>
    public async void OnDialogOpened(IDialogParameters parameters)
    {
        // A missing id leaves the previous value (0 on a fresh instance), so LoadSavedNotesAsync
        // then skips the query.
        if (parameters.TryGetValue("sortieVenteChifaId", out int id))
            _sortieVenteChifaId = id;
        if (parameters.TryGetValue("clientName", out string? client))
            ClientName = client!;

        InstanceId = _sortieVenteChifaId;
        await LoadSavedNotesAsync();
        await _captureViewModel.StartAsync();
    }

    /// <summary>
    /// Saves the whole batch under the current sortie id, then rebuilds the list in repository
    /// order.
    /// </summary>
    private async void OnRecordingsReady(object? sender, VoiceCaptureEventArgs args)
    {
        await _repository.SaveAsync(_sortieVenteChifaId, args.Recordings);
        await LoadSavedNotesAsync();
    }

    private async Task LoadSavedNotesAsync()
    {
        if (_sortieVenteChifaId == 0) return;
        var notes = await _repository.GetBySortieAsync(_sortieVenteChifaId);
        // SavedNotes is bound to the view, and the await may resume off the UI thread, so the list
        // is rebuilt on the dispatcher.
        Application.Current.Dispatcher.Invoke(() =>
        {
            SavedNotes.Clear();
            for (int i = 0; i < notes.Count; i++)
                SavedNotes.Add(VoiceNoteListItem.From(notes[i], i + 1));
        });
    }

    private void DeleteNote(VoiceNoteListItem? item)
    {
        if (item is null) return;
        // The prompt shows the note's time and duration; deletion runs only when the answer is OK.
        _dialogService.ShowConfirmation($"Supprimer la note vocale {item.TimeText} ({item.DurationText}) ?",
            "Supprimer la note vocale", async result =>
            {
                if (result.Result != ButtonResult.OK) return;
                await _repository.DeleteAsync(item.Id);
                // Removes that same item instance from the bound list on the UI thread, without
                // reloading.
                Application.Current.Dispatcher.Invoke(() => SavedNotes.Remove(item));
            });
    }
}
