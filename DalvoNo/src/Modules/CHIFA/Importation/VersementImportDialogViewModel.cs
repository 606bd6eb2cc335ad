/*
 * Prism dialog that collects how much the client pays now. OnDialogOpened reads partAssure, plus
 * an optional partNonRemboursee, and prefills Versement with the full share. Valider closes with
 * OK and a "versement" parameter. Closing otherwise gives Cancel, and the caller turns that into
 * null. The amount left unpaid is Reliquat.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;

namespace DalvoNo.Modules.CHIFA.Importation
{
  /// <summary>
  /// ViewModel de la fenêtre de versement client lors d'une importation CHIFA.
  ///
  /// Cette somme n'est PAS encaissée ici : elle est seulement renvoyée au code appelant.
  /// </summary>
  public class VersementImportDialogViewModel : BindableBase, IDialogAware
  {
    #region commands
    public AppCommand ValiderCommand { get; }
    public AppCommand<string> CloseCommand { get; }
    public AppCommand AucunVersementCommand { get; }
    #endregion

    #region props
    public string Title { get; } = "Versement du client";

    public VersementImportDialogViewModel()
    {
      // ObservesProperty re-queries CanValider whenever Versement changes. PartAssure is not
      // observed, which is why OnDialogOpened refreshes the command itself.
      this.ValiderCommand = (AppCommand)new AppCommand(this.Valider, this.CanValider)
        .ObservesProperty(() => this.Versement);

      // The string argument is ignored; closing always returns Cancel, with no parameters.
      this.CloseCommand = new AppCommand<string>(_ =>
      {
        this.RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
      });

      // Setting Versement to zero raises Reliquat up to the full PartAssure and sets
      // LaisseUnCredit. The dialog stays open until the user validates.
      this.AucunVersementCommand = new AppCommand(() => { this.Versement = 0m; })
      {
        Caption = "Aucun versement",
        ToolTip = "Le client ne paie rien aujourd'hui — toute sa part part au crédit",
      };
    }

    /// <summary>
    /// With PartAssure 500, any amount from 0 to 500 enables validation; 600 or -1 disables it.
    /// </summary>
    private bool CanValider() => this.Versement >= 0m && this.Versement <= this.PartAssure;

    private void Valider()
    {
      var parameters = new DialogParameters();
      // The key must match the name the caller reads back.
      parameters.Add("versement", this.Versement);
      this.RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
    }
    #endregion

    #region fields
    private decimal _partAssure;
    private decimal _partNonRemboursee;
    private decimal _versement;
    #endregion

    #region props
    /// <summary>Ce que l'assuré paie normalement.</summary>
    public decimal PartAssure
    {
      get => this._partAssure;
      private set => this.SetProperty(ref this._partAssure, value);
    }

    /// <summary>
    /// Part de l'assuré sur les produits non remboursés.
    /// </summary>
    public decimal PartNonRemboursee
    {
      get => this._partNonRemboursee;
      // AProduitsNonRembourses is derived, so it is notified only when the value actually changes.
      private set { if (this.SetProperty(ref this._partNonRemboursee, value)) this.RaisePropertyChanged(nameof(this.AProduitsNonRembourses)); }
    }

    public bool AProduitsNonRembourses => this.PartNonRemboursee > 0m;

    /// <summary>Par défaut, le client paie au complet.</summary>
    public decimal Versement
    {
      get => this._versement;
      // Reliquat and LaisseUnCredit are computed from Versement, so they are notified alongside
      // it.
      set { if (this.SetProperty(ref this._versement, value)) { this.RaisePropertyChanged(nameof(this.Reliquat)); this.RaisePropertyChanged(nameof(this.LaisseUnCredit)); } }
    }

    /// <summary>Ce que le client ne verse pas maintenant — il part au crédit.</summary>
    public decimal Reliquat => Math.Max(0m, this.PartAssure - this.Versement);

    /// <summary>
    /// True as soon as the client pays less than PartAssure; with 500 due and 300 paid, Reliquat is
    /// 200.
    /// </summary>
    public bool LaisseUnCredit => this.Reliquat > 0m;
    #endregion

    #region events
    public event Action<IDialogResult>? RequestClose;
    #endregion

    #region methods
    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
      this.PartAssure = parameters.GetValue<decimal>("partAssure");
      // A missing key means 0, which keeps AProduitsNonRembourses false.
      this.PartNonRemboursee = parameters.ContainsKey("partNonRemboursee") ? parameters.GetValue<decimal>("partNonRemboursee") : 0m;
      // Defaults to full payment: with 500 due, Reliquat starts at 0.
      this.Versement = this.PartAssure;
      // Reliquat also depends on PartAssure, and PartAssure's setter does not notify it. If
      // Versement already held this value, its setter raised nothing, so these raises are needed.
      this.RaisePropertyChanged(nameof(this.Reliquat));
      this.RaisePropertyChanged(nameof(this.LaisseUnCredit));
      // PartAssure has just changed, and the command does not observe it, so its CanExecute state
      // is refreshed here.
      this.ValiderCommand.RaiseCanExecuteChanged();
    }
    #endregion
  }
}
