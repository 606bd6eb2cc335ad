/*
 * Shows a read-only preview of one expired-products removal and prints it. When the dialog opens,
 * the date, observation and total are taken from the dialog parameters. The lines are queried by
 * removal id in the background and copied into Lignes on the UI thread. Printing builds a
 * FlowDocument from those same properties and Lignes, so a print started before loading ends shows
 * only the rows that have arrived. The footer total is the passed-in value, not a sum of the rows.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.Printing;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DalvoNo.Modules.Stock.ProduitsPerimes
{
    public class ProduitsPerimesAperçuDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Called once per load so each query gets its own context, disposed when LoadAsync ends.
        /// </summary>
        private readonly Func<DbContext> _dbContextFactory;
        private bool _isLoading;
        private DateTime _date;
        private string _observation;
        private decimal _totalSortie;

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        public DateTime Date
        {
            get => _date;
            private set => SetProperty(ref _date, value);
        }

        public string Observation
        {
            get => _observation;
            // HasObservation has no backing field, so its change is raised here to keep bindings
            // on it in step.
            private set { SetProperty(ref _observation, value); RaisePropertyChanged(nameof(HasObservation)); }
        }

        public decimal TotalSortie
        {
            get => _totalSortie;
            private set => SetProperty(ref _totalSortie, value);
        }

        public bool HasObservation => !string.IsNullOrWhiteSpace(Observation);

        public string Title => "Aperçu — Produits périmés";

        public DelegateCommand PrintCommand { get; }
        public DelegateCommand CloseCommand { get; }

        /// <summary>
        /// Filled only on the UI thread by LoadAsync and read by BuildTable when printing.
        /// </summary>
        public ObservableCollection<LignePerimeeRow> Lignes { get; } = new();

        public ProduitsPerimesAperçuDialogViewModel(Func<DbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
            PrintCommand = new DelegateCommand(PrintAction);
            CloseCommand = new DelegateCommand(() =>
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Date = parameters.GetValue<DateTime>("date");
            Observation = parameters.GetValue<string>("observation");
            TotalSortie = parameters.GetValue<decimal>("total");
            int sortieId = parameters.GetValue<int>("sortieId");
            // Discarding the task lets OnDialogOpened return at once; IsLoading tells the view the
            // lines are still coming.
            _ = LoadAsync(sortieId);
        }

        private async Task LoadAsync(int sortieId)
        {
            IsLoading = true;
            try
            {
                await using var ctx = _dbContextFactory();

                // AsNoTracking since rows are only displayed; the projection reads the product
                // name through the linked entry line, so only the needed columns are fetched,
                // sorted by product name.
                var rows = await ctx.Set<Models.LigneSortieSet>()
                    .AsNoTracking()
                    .Where(l => l.SortieId == sortieId)
                    .Select(l => new LignePerimeeRow
                    {
                        Produit = l.LigneEntreesSet.Produit.NomCommercial,
                        Lot = l.Lot,
                        Expiration = l.Expiration,
                        Qte = l.Qte,
                        PrixVente = l.PrixVente,
                        TotalVente = l.TotalVente
                    })
                    .OrderBy(r => r.Produit)
                    .ToListAsync();

                // The code after the await may not run on the UI thread, so the bound collection
                // is changed through the dispatcher; clearing first replaces any earlier rows.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Lignes.Clear();
                    foreach (var r in rows) Lignes.Add(r);
                });
            }
            finally
            {
                // In finally so the loading flag clears even when the query throws, again through
                // the dispatcher.
                Application.Current.Dispatcher.Invoke(() => IsLoading = false);
            }
        }

        private void PrintAction()
        {
            var dlg = new PrintDialog();

            // Preselects the queue PrinterResolver returns; when it returns null the dialog's
            // default printer stays.
            var q = PrinterResolver.A4Printer();
            if (q is not null)
                dlg.PrintQueue = q;

            // Cancelling or closing the print dialog returns without printing.
            if (dlg.ShowDialog() != true) return;

            FlowDocument doc = BuildFlowDocument();
            // The page follows the printer's printable area; a column width of page width minus 60
            // is wider than the text area left by the 40+40 padding, so text flows in one column,
            // e.g. width 794 gives column 734.
            doc.PageWidth = dlg.PrintableAreaWidth;
            doc.PageHeight = dlg.PrintableAreaHeight;
            doc.ColumnWidth = doc.PageWidth - 60;
            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Liste produits périmés");
        }

        private FlowDocument BuildFlowDocument()
        {
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                PagePadding = new Thickness(40, 30, 40, 30)
            };

            doc.Blocks.Add(new Paragraph(new Run("Liste des produits périmés"))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // The count is the number of loaded rows, e.g. three lines print "3 lot(s)".
            doc.Blocks.Add(new Paragraph(new Run($"Date : {Date:d}    —    {Lignes.Count} lot(s)"))
            {
                FontSize = 11,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 12)
            });

            doc.Blocks.Add(BuildTable());

            // The observation paragraph is added only when it holds non-whitespace text.
            if (HasObservation)
            {
                doc.Blocks.Add(new Paragraph(new Run("Observation : " + Observation))
                {
                    FontStyle = FontStyles.Italic,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(0, 10, 0, 0)
                });
            }

            return doc;
        }

        /// <summary>
        /// Six columns: the star-sized product column takes the width left after the five fixed
        /// ones; header, body and footer are separate row groups.
        /// </summary>
        private Table BuildTable()
        {
            var tbl = new Table { CellSpacing = 0 };

            tbl.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
            tbl.Columns.Add(new TableColumn { Width = new GridLength(90) });
            tbl.Columns.Add(new TableColumn { Width = new GridLength(90) });
            tbl.Columns.Add(new TableColumn { Width = new GridLength(50) });
            tbl.Columns.Add(new TableColumn { Width = new GridLength(100) });
            tbl.Columns.Add(new TableColumn { Width = new GridLength(100) });

            var headerBrush = new SolidColorBrush(Color.FromRgb(30, 58, 95));

            var grp = new TableRowGroup();
            var hr = new TableRow { Background = headerBrush };
            foreach (var h in new[] { "Produit", "Lot", "Expiration", "Qté", "Prix unit. (DA)", "Total (DA)" })
                hr.Cells.Add(new TableCell(Paragraph(h, weight: FontWeights.SemiBold, foreground: Brushes.White, padV: 5)));
            grp.Rows.Add(hr);
            tbl.RowGroups.Add(grp);

            var bodyGrp = new TableRowGroup();
            var altBrush = new SolidColorBrush(Color.FromRgb(248, 249, 250));
            int i = 0;
            foreach (var r in Lignes)
            {
                // i starts at 0, so rows 1, 3, 5 are white and rows 2, 4, 6 use altBrush.
                var row = new TableRow { Background = i++ % 2 == 0 ? Brushes.White : altBrush };
                row.Cells.Add(new TableCell(Paragraph(r.Produit ?? "")));
                row.Cells.Add(new TableCell(Paragraph(r.Lot ?? "")));
                // Null names and lots print as empty; dates use the current culture's short date
                // pattern.
                row.Cells.Add(new TableCell(Paragraph(r.Expiration?.ToString("d") ?? "")));
                // "0.##" drops trailing zeros, e.g. 2.50 prints as 2.5 and 3 as 3, while prices
                // always show two decimals.
                row.Cells.Add(new TableCell(Paragraph(r.Qte.ToString("0.##"))));
                row.Cells.Add(new TableCell(Paragraph(r.PrixVente.ToString("0.00"))));
                row.Cells.Add(new TableCell(Paragraph(r.TotalVente.ToString("0.00"))));
                bodyGrp.Rows.Add(row);
            }
            tbl.RowGroups.Add(bodyGrp);

            var foot = new TableRowGroup();
            var footRow = new TableRow { Background = new SolidColorBrush(Color.FromRgb(220, 226, 234)) };
            // The label spans the first five columns so the amount lands in the sixth, under
            // "Total (DA)".
            var footCell = new TableCell(Paragraph("Total", weight: FontWeights.Bold)) { ColumnSpan = 5 };
            footRow.Cells.Add(footCell);
            // TotalSortie comes from the dialog parameters, so it can differ from the sum of the
            // printed lines.
            footRow.Cells.Add(new TableCell(Paragraph(TotalSortie.ToString("0.00"), weight: FontWeights.Bold)));
            foot.Rows.Add(footRow);
            tbl.RowGroups.Add(foot);

            return tbl;
        }

        /// <summary>
        /// Builds a zero-margin cell paragraph padded padH left and right and padV top and bottom
        /// (6 and 4 by default); weight and colour are applied only when given.
        /// </summary>
        private static Paragraph Paragraph(
            string text,
            FontWeight? weight = null,
            Brush? foreground = null,
            double padH = 6, double padV = 4)
        {
            var run = new Run(text);
            if (weight.HasValue) run.FontWeight = weight.Value;
            if (foreground is not null) run.Foreground = foreground;
            return new Paragraph(run)
            {
                Padding = new Thickness(padH, padV, padH, padV),
                Margin = new Thickness(0)
            };
        }

        /// <summary>
        /// Raised only by CloseCommand, with ButtonResult.Cancel.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }
    }
}
