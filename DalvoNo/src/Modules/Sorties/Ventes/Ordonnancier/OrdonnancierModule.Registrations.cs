/*
 * Registers the prescription register screen and its two dialogs, one for capture and one for
 * psychotropic documents, so each can be opened by name.
 */
using Prism.Ioc;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

public partial class OrdonnancierModule
{
    /// <summary>The register screen and its two photo dialogs.</summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<OrdonnancierView, OrdonnancierViewModel>();
        containerRegistry.RegisterDialog<OrdonnancierCaptureDialogView, OrdonnancierCaptureDialogViewModel>();
        containerRegistry.RegisterDialog<PsychotropeDocumentsDialogView, PsychotropeDocumentsDialogViewModel>();
    }
}
