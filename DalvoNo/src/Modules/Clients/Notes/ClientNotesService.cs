using System.Windows;

using DalvoNo.Modules.Clients;

namespace DalvoNo.Modules.Clients.Notes;

/// <summary>
/// Service applicatif des notes client : une seule fenêtre, créée à la demande et
/// réutilisée d'un client à l'autre.
///
/// Un appel venu de la téléphonie affiche la fenêtre sans prendre le focus, en bas à droite :
/// l'opérateur est déjà en train de lire la fiche, il ne doit pas se sentir coupé.
/// </summary>
public class ClientNotesService
{
    private readonly ClientNotesRepository _repository;
    private ClientNotesWindow? _fenetre;
    private ClientNotesViewModel? _viewModel;

    public ClientNotesService(ClientNotesRepository repository)
    {
        _repository = repository;
    }

    /// <summary>Une note a changé pour ce client : la fiche doit mettre à jour son bouton.</summary>
    public event Action<int>? NotesModifiees;

    /// <summary>Pastilles du bouton de la fiche : notes écrites + notes vocales.</summary>
    public Task<(int Ecrites, int Vocales)> CompterAsync(int clientId) =>
        _repository.CompterAsync(clientId);

    /// <summary>
    /// Un appel venu du téléphone : n'ouvre rien tout seul s'il n'y a aucune note — la fenêtre
    /// serait montée à chaque sonnerie pour rien. Ne reprend jamais le focus à l'opérateur.
    /// </summary>
    public async Task ClientAppeleAsync(int clientId, int total)
    {
        // A total of zero means the client has no notes, so a ringing phone opens nothing.
        if (clientId <= 0 || total <= 0)
        {
            return;
        }

        // Même client déjà à l'écran : rien à remonter.
        if (_fenetre is not null && _viewModel?.ClientId == clientId)
        {
            return;
        }

        await AfficherAsync(clientId, activer: false);
    }

    /// <summary>Ouverture volontaire depuis le bouton des notes : affiche même s'il n'y en a aucune.</summary>
    public async void Ouvrir(int clientId)
    {
        if (clientId <= 0)
        {
            return;
        }

        try
        {
            await AfficherAsync(clientId, activer: true);
        }
        catch (Exception)
        {
            // Une fenêtre de notes qui ne s'ouvre pas ne doit jamais bloquer la fiche.
        }
    }

    /// <summary>
    /// There is only ever one window; on a first call it is built and loaded before Show, so it
    /// appears already filled with this client's notes.
    /// </summary>
    private async Task AfficherAsync(int clientId, bool activer)
    {
        if (_fenetre is null)
        {
            _viewModel = new ClientNotesViewModel(_repository);
            _viewModel.NotesModifiees += id => NotesModifiees?.Invoke(id);

            _fenetre = new ClientNotesWindow(_viewModel);
            // Closing disposes the view model and forgets both objects, so the next call builds a
            // fresh window.
            _fenetre.Closed += (_, _) =>
            {
                _viewModel?.Dispose();
                _viewModel = null;
                _fenetre = null;
            };

            try
            {
                await _viewModel.ChargerAsync(clientId);
            }
            catch
            {
                // Fenêtre jamais montrée : on l'oublie pour que le prochain appel la reconstruise.
                _viewModel?.Dispose();
                _viewModel = null;
                _fenetre = null;
                throw;
            }

            // Loading awaits the database; the window can be closed meanwhile, and Closed then
            // clears the field, so nothing may be shown or touched after that.
            if (_fenetre is null)
            {
                return;
            }

            _fenetre.Show();
            _fenetre.PlacerEnBasADroite();
        }
        else
        {
            // The view model exists whenever the window does: both are set together and cleared
            // together in Closed.
            await _viewModel!.ChargerAsync(clientId);

            if (_fenetre is null)
            {
                return;
            }

            // Une fenêtre réduite est restaurée, sinon le nouveau client resterait caché.
            if (_fenetre.WindowState == WindowState.Minimized)
            {
                _fenetre.WindowState = WindowState.Normal;
            }
        }

        // A phone call passes false so the operator keeps the focus; only the notes button
        // activates the window and focuses the input box.
        if (activer)
        {
            _fenetre.Activate();
            _fenetre.FocusSaisie();
        }
    }
}
