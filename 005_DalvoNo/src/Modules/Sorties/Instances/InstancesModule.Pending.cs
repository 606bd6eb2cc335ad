using Prism.Ioc;

namespace DalvoNo.Modules.Sorties.Instances
{
    public partial class InstancesModule
    {
        partial void RegisterJournalEtNotesVocales(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<InstancesJournalView, InstancesJournalViewModel>();
            // En attente : VoiceNoteDialogViewModel dépend de la capture vocale de 009 (hors build).
            // containerRegistry.RegisterDialog<VoiceNotes.VoiceNoteDialogView, VoiceNotes.VoiceNoteDialogViewModel>();
        }
    }
}
