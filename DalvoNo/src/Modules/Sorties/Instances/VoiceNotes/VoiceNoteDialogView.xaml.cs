/*
 * Code-behind for the voice note dialog; it only loads its markup.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Instances.VoiceNotes;

public partial class VoiceNoteDialogView : UserControl
{
    public VoiceNoteDialogView()
    {
        InitializeComponent();
    }
}
