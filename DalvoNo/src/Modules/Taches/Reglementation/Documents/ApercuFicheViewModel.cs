/*
 * Drives a preview window for one document. It builds the document off the UI thread, renders it
 * to a PDF written to a temporary path, and rasterizes that PDF's pages for display. The print,
 * save, share and open commands then all work from that same temporary file. ChargerAsync must run
 * first: every command stays disabled until Pret turns true, and each also returns early if the
 * file or document is absent. A failure while loading sets Erreur, which ends the loading state;
 * failures in commands only set Message.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Core.UI.Grid;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Taches.Reglementation.Documents;

public sealed class ApercuFicheViewModel : BindableBase
{
    // Les pages sont rastérisées deux fois : une échelle légère pour la lecture,
    // une échelle plus fine pour l'impression.
    public const double EchelleApercu = 1.5;
    /// <summary>
    /// Print pages are rasterized again at this finer scale when printing, rather than reusing the
    /// 1.5-scale preview bitmaps.
    /// </summary>
    public const double EchelleImpression = 2.8;

    private readonly Func<Task<FicheDocument>> _construire;
    private FicheDocument? _doc;
    /// <summary>
    /// Path of the temporary PDF shared by every command; it stays null until loading has written
    /// the file.
    /// </summary>
    private string? _chemin;
    private string? _sousTitre;
    private bool _pret;
    private string? _message;
    private string? _erreur;
    /// <summary>
    /// Caches the load task so repeated ChargerAsync calls share one load instead of building the
    /// document twice.
    /// </summary>
    private Task? _chargement;
    /// <summary>
    /// The title falls back to "Fiche" when Nom returns null, and a new AppDbContext factory is
    /// used when none is given. DateTime.Now is read only when the lambda runs, that is at load
    /// time.
    /// </summary>
    public ApercuFicheViewModel(string code, Func<AppDbContext>? db = null)
        : this(DocumentsReglementaires.Nom(code) ?? "Fiche",
            () => DocumentsReglementaires.ConstruireAsync(code, db ?? (() => new AppDbContext()), DateTime.Now))
    {
    }
    private string _titre = "";

    public ApercuFicheViewModel(string titre, Func<Task<FicheDocument>> construire)
    {
        _construire = construire;
        Titre = titre;

        // ObservesProperty re-evaluates CanExecute whenever Pret changes, so all four commands
        // enable together once loading succeeds.
        ImprimerCommand = new DelegateCommand(async () => await ImprimerAsync(), () => Pret)
            .ObservesProperty(() => Pret);
        EnregistrerCommand = new DelegateCommand(Enregistrer, () => Pret).ObservesProperty(() => Pret);
        PartagerCommand = new DelegateCommand(Partager, () => Pret).ObservesProperty(() => Pret);
        OuvrirCommand = new DelegateCommand(Ouvrir, () => Pret).ObservesProperty(() => Pret);
    }

    public ObservableCollection<BitmapSource> Pages { get; } = new();

    /// <summary>La fenêtre hôte ; posée par celle-ci, sert de parent aux boîtes de dialogue
    /// et de cible au partage — le ViewModel reste sans référence à la vue.</summary>
    public Window? Fenetre { get; set; }

    public string Titre
    {
        get => _titre;
        private set => SetProperty(ref _titre, value);
    }

    public string? SousTitre
    {
        get => _sousTitre;
        private set => SetProperty(ref _sousTitre, value);
    }

    /// <summary>
    /// Computed from Pages, so it must be raised by hand after the pages change; for example 0 or 1
    /// gives "0 page" or "1 page", and 3 gives "3 pages".
    /// </summary>
    public string NbPages => Pages.Count >= 2 ? $"{Pages.Count} pages" : $"{Pages.Count} page";

    public bool Pret
    {
        get => _pret;
        // Chargement depends on Pret, so it is notified only when Pret actually changes.
        private set { if (SetProperty(ref _pret, value)) RaisePropertyChanged(nameof(Chargement)); }
    }

    /// <summary>
    /// True while neither ready nor failed; an error ends the loading state even though Pret stays
    /// false.
    /// </summary>
    public bool Chargement => !Pret && _erreur is null;

    public string? Message
    {
        get => _message;
        private set { if (SetProperty(ref _message, value)) RaisePropertyChanged(nameof(AMessage)); }
    }

    public bool AMessage => !string.IsNullOrEmpty(Message);

    public string? Erreur
    {
        get => _erreur;
        private set { if (SetProperty(ref _erreur, value)) { RaisePropertyChanged(nameof(AErreur)); RaisePropertyChanged(nameof(Chargement)); } }
    }

    public bool AErreur => _erreur is not null;

    public DelegateCommand ImprimerCommand { get; }

    public DelegateCommand EnregistrerCommand { get; }

    public DelegateCommand PartagerCommand { get; }

    public DelegateCommand OuvrirCommand { get; }

    // ----------------------------------------------------------------- chargement

    /// <summary>Charge le document une seule fois : sa construction s'exécute hors du thread
    /// de l'interface.</summary>
    public Task ChargerAsync() => _chargement ??= ChargerUneFoisAsync();

    private async Task ChargerUneFoisAsync()
    {
        try
        {
            // Construction runs on the thread pool; after the await, the following steps continue
            // on the caller's context.
            _doc = await Task.Run(_construire);
            Titre = _doc.Titre;
            SousTitre = _doc.SousTitre;

            // Le pipeline d'impression s'exécute ici même : même sortie que le bouton « Imprimer ».
            byte[] pdf = FichePdf.Construire(_doc, GridReportBranding.Officine);
            _chemin = SortiesFiche.EcrireTemporaire(pdf, _doc.NomFichier);

            // Cleared before filling so the list holds only this document's pages.
            Pages.Clear();
            foreach (var page in await SortiesFiche.PagesAsync(_chemin, EchelleApercu))
                Pages.Add(page);
            // Pages notifications do not cover NbPages, hence the explicit raise.
            RaisePropertyChanged(nameof(NbPages));

            // Set last, so commands become available only once the file and its pages both exist.
            Pret = true;
        }
        catch (Exception ex)
        {
            // Pret stays false here, so every command remains disabled; GetBaseException reports
            // the innermost cause.
            Erreur = "Le document n'a pas pu être préparé : " + ex.GetBaseException().Message;
        }
    }

    private async Task ImprimerAsync()
    {
        if (_doc is null || _chemin is null) return;
        try
        {
            var pages = await SortiesFiche.PagesAsync(_chemin, EchelleImpression);
            // A message is shown only when Imprimer returns true; a false result leaves Message
            // unchanged.
            if (SortiesFiche.Imprimer(pages, _doc.Paysage, _doc.Titre))
                Message = "Envoyée à l'imprimante.";
        }
        catch (Exception ex)
        {
            Message = "Impression impossible : " + ex.GetBaseException().Message;
        }
    }

    private void Enregistrer()
    {
        if (_doc is null || _chemin is null) return;
        var dlg = new SaveFileDialog
        {
            Title = "Enregistrer en PDF",
            Filter = "Document PDF (*.pdf)|*.pdf",
            FileName = _doc.NomFichier + ".pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Cancelling the dialog returns without any message.
        if (dlg.ShowDialog(Fenetre) != true) return;

        try
        {
            // Overwriting is allowed because the dialog already asked for confirmation through
            // OverwritePrompt.
            File.Copy(_chemin, dlg.FileName, overwrite: true);
            Message = "Enregistrée : " + Path.GetFileName(dlg.FileName);
            SortiesFiche.MontrerDansExplorateur(dlg.FileName);
        }
        catch (Exception ex)
        {
            Message = "Enregistrement impossible : " + ex.GetBaseException().Message;
        }
    }

    private void Partager()
    {
        // The window is required here as the share target.
        if (_doc is null || _chemin is null || Fenetre is null) return;

        // If sharing succeeds nothing else happens; otherwise the file is copied to the clipboard
        // instead.
        if (SortiesFiche.Partager(Fenetre, _chemin, _doc.Titre))
            return;

        // Repli : le fichier va au presse-papier pour un Ctrl+V.
        try
        {
            SortiesFiche.CopierLeFichier(_chemin);
            Message = "Fichier copié : collez-le (Ctrl+V) dans un e-mail ou une messagerie.";
        }
        catch (Exception ex)
        {
            Message = "Partage impossible : " + ex.GetBaseException().Message;
        }
    }

    private void Ouvrir()
    {
        // Only the file path is needed, since opening does not use the document's title or layout.
        if (_chemin is null) return;
        try { SortiesFiche.OuvrirDansLeLecteur(_chemin); }
        catch (Exception ex) { Message = "Aucun lecteur PDF n'a pu l'ouvrir : " + ex.GetBaseException().Message; }
    }
}
