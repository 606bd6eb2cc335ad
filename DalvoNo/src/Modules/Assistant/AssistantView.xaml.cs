using DalvoNo.Modules.Assistant.Services;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace DalvoNo.Modules.Assistant;

/// <summary>
/// Onglet « Assistant »
/// </summary>
public partial class AssistantView : TabItem
{
    private INotifyCollectionChanged? _fluSuivi;

    public AssistantView()
    {
        InitializeComponent();
        // Re-subscribes whenever the view model changes, so auto-scroll always follows the message
        // list now bound.
        DataContextChanged += (_, _) => SuivreLeFil();
    }

    /// <summary>
    /// Fait défiler le fil vers le dernier message quand il s'allonge — réponse ou envoi (la question
    /// part dans le fil aussitôt, avant même la réponse de l'assistant).
    /// </summary>
    private void SuivreLeFil()
    {
        // Unhooks the previous list first. Otherwise a replaced view model would keep this view
        // subscribed and scrolling on its changes.
        if (_fluSuivi != null)
        {
            _fluSuivi.CollectionChanged -= AuNouveauMessage;
            _fluSuivi = null;
        }

        if (DataContext is not AssistantViewModel vm)
            return;

        _fluSuivi = vm.Messages;
        _fluSuivi.CollectionChanged += AuNouveauMessage;
    }

    /// <summary>
    /// BeginInvoke defers the scroll until the new message has been laid out, so the scroll reaches
    /// the real end.
    /// </summary>
    private void AuNouveauMessage(object? sender, NotifyCollectionChangedEventArgs e)
        => Dispatcher.BeginInvoke(() => Fil.ScrollToEnd());
}
