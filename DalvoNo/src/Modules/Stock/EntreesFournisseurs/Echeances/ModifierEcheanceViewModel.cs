/*
 * Runs the Prism dialog that picks a single due date for a set of selected purchase invoices. The
 * caller passes the count, a summary and the current due date under the three key constants, which
 * OnDialogOpened copies into bindable properties. Apply is possible only once a date is set, and
 * it returns that date without its time under the same Echeance key. Close returns Cancel with no
 * parameters.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Echeances;

/// <summary>
/// ViewModel du dialogue « Modifier l'échéance » des entrées d'achat : choix d'une date
/// appliquée aux factures sélectionnées.
/// Le dialogue reçoit le nombre de factures, leur résumé et l'échéance actuelle ;
/// la validation renvoie l'échéance choisie.
/// </summary>
public class ModifierEcheanceViewModel : BindableBase, IDialogAware
{
    /// <summary>
    /// The keys also serve as the property names given to SetProperty, and each matches its
    /// property name. Renaming either side would break change notification for bindings.
    /// </summary>
    public const string ParamNombre = "Nombre";
    public const string ParamResume = "Resume";
    public const string ParamEcheance = "Echeance";

    private int _nombre;
    private string? _resume;
    private DateTime? _echeance;
    private AppCommand<string>? _closeCommand;

    public ModifierEcheanceViewModel()
    {
        // ObservesProperty re-checks the can-execute rule whenever Echeance changes, so clearing
        // the date disables Apply.
        ValiderCommand = (AppCommand)new AppCommand(Valider, () => Echeance.HasValue)
        {
            Caption = "Appliquer",
            ToolTip = "Applique cette échéance à toutes les factures sélectionnées"
        }.ObservesProperty(() => Echeance);
    }

    public string Title => "Modifier l'échéance";

    public int Nombre
    {
        get => _nombre;
        set
        {
            // NombreAffichage depends only on Nombre, so it is re-raised after each actual change.
            // For example, 3 gives "3 factures sélectionnées", while 0 or 1 gives the singular
            // label.
            if (SetProperty(ref _nombre, value, ParamNombre))
                RaisePropertyChanged(nameof(NombreAffichage));
        }
    }

    /// <summary>
    /// Libellé affiché en lecture seule selon le nombre de factures sélectionnées
    /// (« 1 facture sélectionnée » ou « N factures sélectionnées »).
    /// </summary>
    public string NombreAffichage => Nombre > 1
        ? $"{Nombre} factures sélectionnées"
        : "1 facture sélectionnée";

    public string? Resume
    {
        get => _resume;
        set => SetProperty(ref _resume, value, ParamResume);
    }

    public DateTime? Echeance
    {
        get => _echeance;
        set => SetProperty(ref _echeance, value, ParamEcheance);
    }

    public AppCommand ValiderCommand { get; }

    /// <summary>
    /// The command is built on first access and then reused, and it closes the dialog with Cancel
    /// and no parameters.
    /// </summary>
    public AppCommand<string> CloseCommand => _closeCommand ??= new AppCommand<string>(_ =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)))
    {
        ToolTip = "Ferme la fenêtre sans changer les échéances"
    };

    private void Valider()
    {
        // A second check beside the can-execute rule, so a direct call without a date closes
        // nothing.
        if (!Echeance.HasValue) return;
        // Only the date part is returned, so a value such as 14:30 on a given day comes back as
        // midnight of that day.
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
        {
            { ParamEcheance, Echeance.Value.Date }
        }));
    }

    #region IDialogAware

    public event Action<IDialogResult>? RequestClose;

    /// <summary>
    /// The dialog never refuses to close.
    /// </summary>
    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters? parameters)
    {
        // With no parameters, every field keeps its default: Nombre stays 0, which shows the
        // singular label, and Echeance stays empty, which disables Apply.
        if (parameters == null) return;
        // Each key is optional; a missing key leaves its property at its previous value.
        if (parameters.ContainsKey(ParamNombre)) Nombre = parameters.GetValue<int>(ParamNombre);
        if (parameters.ContainsKey(ParamResume)) Resume = parameters.GetValue<string>(ParamResume);
        if (parameters.ContainsKey(ParamEcheance)) Echeance = parameters.GetValue<DateTime?>(ParamEcheance);
    }

    #endregion
}
