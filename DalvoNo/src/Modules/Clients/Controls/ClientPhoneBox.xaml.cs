using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prism.Ioc;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Clients.Services;
using DalvoNo.Modules.Core.MessageBoxViews;

namespace DalvoNo.Modules.Clients.Controls;

/// <summary>
/// Champ de saisie/édition du numéro de téléphone d'un client (SpMaskedTextBox). Non
/// bloquant : chargement async, sauvegarde confirmée à la perte de focus.
/// </summary>
public partial class ClientPhoneBox : UserControl
{
    public static readonly DependencyProperty ClientIdProperty =
        DependencyProperty.Register(nameof(ClientId), typeof(int?), typeof(ClientPhoneBox),
            new FrameworkPropertyMetadata(null, OnClientIdChanged));

    public static readonly DependencyProperty CollapseWhenNoClientProperty =
        DependencyProperty.Register(nameof(CollapseWhenNoClient), typeof(bool), typeof(ClientPhoneBox),
            new PropertyMetadata(true));

    /// <summary>
    /// Id du client affiché — null ou 0 = pas de client du tout, champ désactivé et vide.
    /// </summary>
    public int? ClientId
    {
        get => (int?)GetValue(ClientIdProperty);
        set => SetValue(ClientIdProperty, value);
    }

    /// <summary>
    /// true (défaut) : le contrôle est replié sans client. false : il reste visible mais
    /// le champ est désactivé.
    /// </summary>
    public bool CollapseWhenNoClient
    {
        get => (bool)GetValue(CollapseWhenNoClientProperty);
        set => SetValue(CollapseWhenNoClientProperty, value);
    }

    /// <summary>
    /// Last value known to be stored; a loss of focus saves only when the trimmed input differs
    /// from it.
    /// </summary>
    private string _committedPhone = string.Empty;
    private int _loadVersion;
    /// <summary>
    /// Set only around programmatic writes to the field, so they never trigger a save confirmation.
    /// </summary>
    private bool _isLoading;        // Chargement initial — pas de validation de sauvegarde pendant.
    private bool _isConfirming;     // Dialog de confirmation ouvert (indépendant d'un changement de client).

    private IClientPhoneService? _service;
    private IDialogService? _dialogService;

    private IClientPhoneService Service =>
        _service ??= ContainerLocator.Current.Resolve<IClientPhoneService>();

    private IDialogService DialogService =>
        _dialogService ??= ContainerLocator.Current.Resolve<IDialogService>();

    public ClientPhoneBox()
    {
        InitializeComponent();
        // Validation à la perte de focus.
        PhoneInput.LostKeyboardFocus += OnPhoneLostKeyboardFocus;
        // The constructor loads too because OnClientIdChanged does not run while ClientId keeps
        // its null default, so the no-client state is applied from the start.
        _ = LoadAsync();
    }

    private static async void OnClientIdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Chargement "main" non bloquant : async void avec try/catch global.
        try { await ((ClientPhoneBox)d).LoadAsync(); }
        catch (Exception) { }
    }

    private async Task LoadAsync()
    {
        int version = ++_loadVersion;
        if (ClientId is not (int id) || id <= 0)
        {
            // Pas de client : champ vidé et désactivé, il n'y a nulle part où enregistrer.
            SetValueSilently(string.Empty);
            _committedPhone = string.Empty;
            IsEnabled = false;
            if (CollapseWhenNoClient) Visibility = Visibility.Collapsed;
            return;
        }
        IsEnabled = true;
        if (CollapseWhenNoClient) Visibility = Visibility.Visible;
        string loaded = await Service.GetPhoneAsync(id) ?? string.Empty;
        // Another load has started since, so this value belongs to an earlier client and is
        // discarded.
        if (version != _loadVersion) return; // Le client a changé entre-temps.
        SetValueSilently(loaded);
        // The committed value is read back from the field after it has been set, not taken from
        // the loaded string, so the comparison on focus loss uses the same form the mask produces.
        _committedPhone = PhoneInput.Value?.Trim() ?? string.Empty;
    }

    private void OnPhoneLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Blocks a second confirmation while one is open, and ignores focus changes caused by
        // loading.
        if (_isLoading || _isConfirming) return;
        if (ClientId is not (int clientId) || clientId <= 0) return;

        string newPhone = PhoneInput.Value?.Trim() ?? string.Empty;
        if (newPhone == _committedPhone) return;

        string display = PhoneInput.Text; // Texte affiché, repris dans le message de confirmation.
        // Set before posting, so that further focus losses before the dialog opens cannot queue
        // another confirmation.
        _isConfirming = true;
        // La confirmation est postée, pas affichée de façon synchrone dans le handler de
        // perte de focus.
        Dispatcher.BeginInvoke(new Action(() => ConfirmAndSave(clientId, newPhone, display)), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ConfirmAndSave(int clientId, string newPhone, string display)
    {
        // Client changé entre le focus perdu et la confirmation :
        // annuler, ne rien enregistrer chez le mauvais client.
        if (ClientId is not int current || current != clientId)
        {
            // The flag is cleared on this path as well; otherwise every later save would be
            // blocked.
            _isConfirming = false;
            return;
        }
        // An empty value is a request to delete, so the wording is different.
        string message = string.IsNullOrEmpty(newPhone)
            ? $"Voulez-vous effacer le numéro de téléphone du client ?"
            : $"Confirmer le nouveau numéro de téléphone : {display} ?";
        DialogService.ShowConfirmation(message, "Modifier le téléphone", async r =>
        {
            try
            {
                if (r.Result == ButtonResult.OK)
                {
                    // The committed value changes only after the save has finished; if the save
                    // throws, it keeps the last stored value and the error is shown.
                    await Service.SavePhoneAsync(clientId, newPhone);
                    _committedPhone = newPhone;
                }
                else
                {
                    // Refus — retour à la dernière valeur confirmée, sans autre trace.
                    SetValueSilently(_committedPhone);
                }
            }
            catch (Exception ex)
            {
                DialogService.ShowError($"Le numéro de téléphone n'a pas été enregistré : {ex.Message}", "Modifier le téléphone");
            }
            finally
            {
                _isConfirming = false;
            }
        });
    }

    /// <summary>
    /// Writes to the field without triggering the save logic; it must run on the UI thread.
    /// </summary>
    private void SetValueSilently(string value)
    {
        _isLoading = true;
        PhoneInput.Value = value;
        _isLoading = false;
    }
}
