/*
 * Registers the pending-instances journal screen and the voice note dialog for the instances
 * module.
 */
using Prism.Ioc;

namespace DalvoNo.Modules.Sorties.Instances
{
    public partial class InstancesModule
    {
        partial void RegisterJournalEtNotesVocales(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<InstancesJournalView, InstancesJournalViewModel>();
            // The voice note dialog can then be opened by name from any screen.
            containerRegistry.RegisterDialog<VoiceNotes.VoiceNoteDialogView, VoiceNotes.VoiceNoteDialogViewModel>();
        }
    }
}
