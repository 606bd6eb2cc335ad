/*
 * Edits the pharmacy record shown in the Officine tab. Initialize loads the first OfficineSet from
 * the repository, or a blank one, into the bound Officine property. Save inserts or updates that
 * record depending on its Id, and refresh reloads it. The CHIFA import copies non-blank fields
 * from the CHIFA parameter row into it without writing to the database. The async void Execute*
 * wrappers are the command entry points and show failures in a message box, while the static
 * AppCommand opens the tab from the sidebar by navigating TabRegion.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.UI.Grid;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Configurations.Officine
{
    [SecureResource("Officine")]
    public partial class OfficineViewModel : BindableBase, IViewModelHeader
    {
        private readonly Repository<OfficineSet> _repository;
        /// <summary>
        /// A factory rather than a shared context, so each import opens and disposes its own
        /// ChifaOfficineContext.
        /// </summary>
        private readonly Func<ChifaOfficineContext> _chifaContextFactory;

        OfficineSet officine;

        public EntityViewModelState EntityViewModelState { get; } = EntityViewModelState.New;

        /// <summary>
        /// Static, so one sidebar command is shared by every instance; its action uses no instance
        /// state.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(AppCommandAction)
        {
            Caption = "Officine",
            Icon1Path = "pack://application:,,,/Ressources/Icons/OfficineSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/OfficineSidebar2.png",
            ToolTip = "Ouvre les informations générales de la pharmacie",
        };

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ParametresSidebar1.png";

        public string Title => "Officine";

        public ICommand PrimaryCommand { get; private set; }
        public IEnumerable<ICommand> SecondaryCommands { get; private set; }

        public OfficineSet Officine
        {
            get => officine;
            set => SetProperty(ref officine, value);
        }

        private async Task Initialize()
        {
            // The predicate t => true takes the first row, so if the table holds several, only
            // that one is ever edited.
            var currentOfficine = await _repository.GetFirstOrDefaultAsync(t => true);

            Officine = currentOfficine;
            // An empty table yields a new OfficineSet; if its Id is left at 0, SaveAction inserts
            // it instead of updating.
            if (Officine == null)
                Officine = currentOfficine = new OfficineSet();
        }

        private async Task SaveAction()
        {
            // Id 0 marks a record that was never saved, so it is inserted; any other Id updates
            // the existing row.
            if (Officine.Id == 0)
            {
                await _repository.AddAsync(Officine);
            }
            else
            {
                await _repository.UpdateAsync(Officine);
            }
            // Report branding takes the new pharmacy name only after the repository call succeeds.
            // If that call throws, ExecuteSave shows the error and the branding keeps its old
            // value.
            GridReportBranding.Officine = Officine.NomOfficine;
        }

        private async Task RefreshAction()
        {
            // A record with Id 0 has no row to reload, so refresh is skipped. Otherwise the reload
            // replaces the bound object and drops unsaved edits, including fields filled by the
            // CHIFA import.
            if (Officine is not null && Officine.Id > 0)
            {
                Officine = await _repository.GetByIdAsync(Officine.Id);
            }
        }

        /// <summary>
        /// Pré-remplit les champs Officine à partir du Paramètre CHIFA. Aucun écrasement
        /// n'est fait en base — l'opérateur doit cliquer Enregistrer pour valider.
        /// </summary>
        private async Task ImporterDepuisChifaAction()
        {
            try
            {
                Parametre parametreChifa;
                // The context lives only for this query, and AsNoTracking returns a detached row
                // that is only read.
                using (var ctx = _chifaContextFactory())
                {
                    parametreChifa = await ctx.Parametres
                        .AsNoTracking()
                        .FirstOrDefaultAsync();
                }

                if (parametreChifa is null)
                {
                    MessageBox.Show(
                        "Aucune information d'officine n'a été trouvée dans la base CHIFA.",
                        "Importer depuis CHIFA",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // This placeholder appears only in the confirmation text and is never copied to
                // the record.
                var nomPharmacie = string.IsNullOrWhiteSpace(parametreChifa.NomPharmacie)
                    ? "(sans nom)"
                    : parametreChifa.NomPharmacie;

                var confirmation = MessageBox.Show(
                    $"Importer les informations de « {nomPharmacie} » depuis la base CHIFA ?\n" +
                    "Les champs correspondants seront remplacés (nom, pharmacien, adresse, téléphone, fax, email, NIS).",
                    "Importer depuis CHIFA",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirmation != MessageBoxResult.Yes)
                    return;

                // Falls back to a new OfficineSet if nothing has been loaded yet.
                var src = Officine ?? new OfficineSet();

                // Blank CHIFA fields leave the current value in place, so a CHIFA row with no fax
                // keeps the fax already entered.
                if (!string.IsNullOrWhiteSpace(parametreChifa.NomPharmacie)) src.NomOfficine = parametreChifa.NomPharmacie;
                if (!string.IsNullOrWhiteSpace(parametreChifa.Nom))          src.NomPharmacien = parametreChifa.Nom;
                if (!string.IsNullOrWhiteSpace(parametreChifa.Prenom))       src.PrenomPharmacien = parametreChifa.Prenom;
                if (!string.IsNullOrWhiteSpace(parametreChifa.Adresse))      src.Adresse = parametreChifa.Adresse;
                if (!string.IsNullOrWhiteSpace(parametreChifa.NumTel))       src.Telephone = parametreChifa.NumTel;
                if (!string.IsNullOrWhiteSpace(parametreChifa.NumFax))       src.Fax = parametreChifa.NumFax;
                if (!string.IsNullOrWhiteSpace(parametreChifa.Email))        src.Email = parametreChifa.Email;
                if (!string.IsNullOrWhiteSpace(parametreChifa.Nis))          src.Nis = parametreChifa.Nis;

                Officine = src;

                MessageBox.Show(
                    "Informations importées depuis CHIFA. Cliquez sur « Enregistrer » pour les sauvegarder.",
                    "Importer depuis CHIFA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Every failure, from opening the context through to the query, is reported here,
                // which is why ExecuteImporterDepuisChifa has no try block of its own.
                MessageBox.Show(
                    $"Échec de l'import depuis la base CHIFA :\n{ex.Message}",
                    "Importer depuis CHIFA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        static void AppCommandAction()
        {
            // Navigation runs through the UI dispatcher, so the request works whichever thread
            // invokes the command; InvokeAsync returns without waiting.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "OfficineView");
            });
        }

        /// <summary>
        /// These async void wrappers serve command bindings; each reports its own failure.
        /// </summary>
        private async void ExecuteSave()
        {
            try
            {
                await SaveAction();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Échec de l'enregistrement de l'officine :\n{ex.Message}",
                    "Officine",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void ExecuteImporterDepuisChifa()
        {
            await ImporterDepuisChifaAction();
        }

        private async void ExecuteRefresh()
        {
            try
            {
                await RefreshAction();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Échec du rechargement de l'officine :\n{ex.Message}",
                    "Officine",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
