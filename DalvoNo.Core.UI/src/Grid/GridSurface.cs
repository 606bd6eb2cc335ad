using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalvoNo.Core.UI.Grid
{
    /// <summary>
    /// Cœur du rendu virtualisé. Élément unique qui implémente
    /// <see cref="IScrollInfo"/> : le <see cref="ScrollViewer"/> le pilote directement, ce qui donne
    /// un défilement lisse, sans conteneur d'interface par ligne. Dessine <b>seulement les lignes
    /// visibles</b> dans <see cref="OnRender"/> et ne crée que les cellules de gabarit réellement
    /// affichées, ce qui maintient l'interface fluide sur plus de <c>100 000</c> lignes.
    /// </summary>
    internal sealed class GridSurface : Panel, IScrollInfo
    {
        // ----- géométrie -----------------------------------------------------------------
        private const double CellPaddingX = 10;
        private const double ResizeGrip = 5;          // pixels autour du bord pour attraper la poignée
        private const double SortArrowSlot = 16;      // emplacement réservé pour la flèche de tri

        private readonly SpDataGrid _owner;

        // ----- état du défilement --------------------------------------------------------
        private double _verticalOffset;
        private double _horizontalOffset;
        private Size _viewport;
        private Size _extent;

        // ----- infobulle de ligne (popup + chevauchant, simple et fluide) ---------------
        private Popup _rowTip;
        private ContentPresenter _rowTipPresenter;
        private DispatcherTimer _rowTipTimer;
        private DispatcherTimer _rowTipCloseTimer;   // temporisation de fermeture (survol qui glisse)
        private Point _rowTipPendingPos;

        // ----- redimensionnement de colonne ----------------------------------------------
        private bool _isResizing;
        private GridColumn _resizeColumn;
        private double _resizeStartX;
        private double _resizeStartWidth;

        // ----- réorganisation de colonne par glisser-déposer (en-tête) -------------------
        private const double ReorderThreshold = 4;
        private bool _headerPressed;
        private bool _isReordering;
        private GridColumn _pressColumn;
        private double _pressX;
        private int _reorderInsertion;     // position d'insertion cible (indice dans Columns)

        // ----- état du survol / cellules de gabarit recyclées ----------------------------
        private int _hoverIndex = -1;
        private int _rowTipPendingRow = -1;
        private readonly Queue<ContentPresenter> _cellPool = new Queue<ContentPresenter>();
        private readonly Dictionary<long, ContentPresenter> _activeCells =
            new Dictionary<long, ContentPresenter>();

        // ----- contrôles de filtre (un par colonne filtrable, enfants directs du panneau) ---
        private readonly Dictionary<GridColumn, TextBox> _filterBoxes =
            new Dictionary<GridColumn, TextBox>();

        // ----- édition en ligne : unique zone de saisie partagée par toute la grille ------
        private TextBox _editor;
        private int _editRow = -1;
        private GridColumn _editColumn;
        private bool _committing;
        private Pen _editCuePen;   // repère d'édition, mis en cache (nouveau Pen rendu à chaque ligne sinon)

        // ----- crayons gelés, mis en cache (fluidité du rendu) ----------------------------
        private Pen _focusPen;                  // anneau de ligne focalisée

        /// <summary>
        /// Construit la surface de la grille.
        /// </summary>
        /// <param name="owner"><see cref="SpDataGrid"/> propriétaire, porteur de l'état.</param>
        public GridSurface(SpDataGrid owner)
        {
            _owner = owner;
            ClipToBounds = true;
            Focusable = true;
            FocusVisualStyle = null;
            SnapsToDevicePixels = true;

            // Infobulle de ligne chevauchant : un ContentPresenter dans un Popup sans bordure ni
            // rembourrage. Se redimensionne au contenu ; reste ouvert tant que la souris est dessus.
            _rowTipPresenter = new ContentPresenter(); // gabarit assigné dynamiquement à l'affichage
            // Entering the tip cancels the pending close, so the pointer can travel from the row
            // onto the popup without it vanishing. Leaving the tip schedules the close again.
            _rowTipPresenter.MouseEnter += (s, e) => CancelClose();
            _rowTipPresenter.MouseLeave += (s, e) => ScheduleClose();
            _rowTip = new Popup
            {
                AllowsTransparency = true,
                PlacementTarget = this,
                Placement = PlacementMode.Relative,
                StaysOpen = true,
                Child = _rowTipPresenter,
            };
            _rowTipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _rowTipTimer.Tick += (s, e) => ShowRowTip();
            _rowTipCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _rowTipCloseTimer.Tick += (s, e) => HideRowTip();
        }

        private void UpdateRowTip(int row, Point mouse)
        {
            _rowTipTimer.Stop();
            var tmpl = _owner.RowToolTipTemplate;
            IList view = View;

            // Pas de gabarit, ligne hors plage ou ligne de groupe : rien à afficher.
            if (tmpl == null || row < 0 || view == null || row >= view.Count || view[row] is GridGroupRow ||
                !_owner.RowWantsToolTip(view[row]))
            {
                ScheduleClose();
                return;
            }

            CancelClose();
            _rowTipPendingRow = row;
            _rowTipPendingPos = mouse;

            // Glisser d'une ligne à l'autre pendant qu'elle est affichée : mise à jour immédiate, sans délai.
            if (_rowTip.IsOpen)
            {
                ShowRowTip();
                return;
            }

            _rowTipTimer.Start();
        }

        /// <summary>
        /// Affiche l'infobulle de la ligne donnée, ancrée à hauteur de celle-ci, sans attendre
        /// (navigation au clavier). Masque l'infobulle si la ligne n'en porte pas.
        /// </summary>
        /// <param name="row">Indice de la ligne visible dont montrer l'infobulle.</param>
        private void ShowRowTipForKeyboard(int row)
        {
            var tmpl = _owner.RowToolTipTemplate;
            IList view = View;
            if (tmpl == null || view == null || row < 0 || row >= view.Count)
            {
                return;
            }

            if (view[row] is GridGroupRow || !_owner.RowWantsToolTip(view[row]))
            {
                HideRowTip();
                return;
            }

            CancelClose();
            _rowTipPendingRow = row;
            // Ancre l'infobulle près de la gauche du contenu, au centre vertical de la ligne ;
            // ShowRowTip applique le décalage.
            double cx = Math.Min(ActualWidth * 0.4, 320); // x proche de la gauche, dans le contenu
            // Same row-to-screen mapping used for drawing: content top plus the row's position in
            // the extent minus the scroll offset, then half a row down. With top 30, row 5, height
            // 20 and offset 40, cy = 30 + 100 − 40 + 10 = 100.
            double cy = ContentTop + ((row * RowHeight) - _verticalOffset) + (RowHeight / 2);
            _rowTipPendingPos = new Point(cx, cy);
            ShowRowTip();
        }

        private void ShowRowTip()
        {
            _rowTipTimer.Stop();
            var tmpl = _owner.RowToolTipTemplate;
            IList view = View;
            if (tmpl == null || _rowTipPendingRow < 0 || view == null || _rowTipPendingRow >= view.Count ||
                !_owner.RowWantsToolTip(view[_rowTipPendingRow]))
            {
                HideRowTip();
                return;
            }

            _rowTipPresenter.ContentTemplate = tmpl;
            _rowTipPresenter.Content = view[_rowTipPendingRow];

            // The tip is shifted right by the sort-arrow slot width and 6 units up from the anchor
            // point. This keeps it off the pointer itself.
            _rowTip.HorizontalOffset = _rowTipPendingPos.X + SortArrowSlot;
            _rowTip.VerticalOffset = _rowTipPendingPos.Y - 6;

            if (_rowTip.IsOpen)
            {
                // Closing and reopening the popup makes it measure the new content and take the
                // new offsets. If it stayed open it would keep the previous size.
                _rowTip.IsOpen = false;  // force à recalculer taille et position avec le nouveau contenu
            }
            _rowTip.IsOpen = true;
        }

        private void ScheduleClose()
        {
            _rowTipTimer.Stop();
            // The timer is started only if it is not already running. Otherwise each mouse move
            // would restart the 300 ms delay, and a tip could stay open forever while the pointer
            // kept moving outside it.
            if (_rowTip.IsOpen && !_rowTipCloseTimer.IsEnabled)
            {
                _rowTipCloseTimer.Start();  // masque après un court délai si la souris ne revient pas
            }
        }

        private void CancelClose()
        {
            _rowTipCloseTimer.Stop();
        }

        private void HideRowTip()
        {
            _rowTipTimer.Stop();
            _rowTipCloseTimer.Stop();
            if (_rowTip.IsOpen)
            {
                _rowTip.IsOpen = false;
            }
        }

        /// <summary>
        /// Coupe l'infobulle de ligne avant la destruction de l'arbre visuel ; son parent est
        /// <see cref="SpDataGrid"/>, qui resterait sans cela maintenu en vie.
        /// </summary>
        internal void Teardown()
        {
            HideRowTip();
        }

        // ----- accès aux données du propriétaire -----------------------------------------

        private double RowHeight => Math.Max(1, _owner.RowHeight);

        private double HeaderHeight => Math.Max(0, _owner.HeaderRowHeight);

        /// <summary>Hauteur de la bande des filtres : active si le filtrage est actif.</summary>
        private double FilterBandHeight => _owner.ShowFilterRow ? Math.Max(0, _owner.FilterRowHeight) : 0;

        /// <summary>Hauteur du bandeau de totaux : active si le récapitulatif est actif.</summary>
        private double FooterBandHeight => _owner.ShowSummaryRow ? Math.Max(0, _owner.SummaryRowHeight) : 0;

        /// <summary>Ordonnée locale du premier enregistrement (bord bas de l'en-tête + filtres).</summary>
        private double ContentTop => HeaderHeight + FilterBandHeight;

        private int RowCount => _owner.RowCount;

        private IList View => _owner.View;

        private int FrozenCount
        {
            get
            {
                // The owner's count is forced into 0 through the column count, so loops over
                // frozen columns never index past the list.
                int fc = _owner.FrozenColumnCount;
                if (fc < 0)
                {
                    fc = 0;
                }
                if (fc > _owner.Columns.Count)
                {
                    fc = _owner.Columns.Count;
                }
                return fc;
            }
        }
        private double FrozenWidth
        {
            get
            {
                double w = 0;
                for (int i = FrozenCount, j = 0; j < i; j++)
                {
                    w += _owner.Columns[j].ActualWidth;
                }
                return w;
            }
        }

        /// <summary>
        /// Largeur totale du contenu, pour le défilement horizontal.
        /// </summary>
        private double TotalColumnsWidth
        {
            get
            {
                double width = 0;
                foreach (GridColumn column in _owner.Columns)
                {
                    width += column.ActualWidth;
                }
                return width;
            }
        }

        /// <summary>
        /// Recalcule la géométrie après un changement de colonnes ou de données ; à appeler depuis
        /// le propriétaire.
        /// </summary>
        public void Refresh()
        {
            // Refresh ends the edit without writing the text back. After a column or data change,
            // the stored row and column may no longer point at the same cell.
            if (_editRow >= 0) EndEdit();   // l'hôte a pu changer les colonnes/placements sous le recyclage
            RecycleAllCells();
            InvalidateMeasure();
            InvalidateArrange();
            InvalidateVisual();
            ScrollOwner?.InvalidateScrollInfo();
        }

        /// <summary>
        /// Redessine les lignes sans recalculer la mise en page.
        /// </summary>
        public void Repaint()
        {
            InvalidateVisual();
        }

        // ====== mise en page (mesure + disposition) ==========================================

        protected override Size MeasureOverride(Size availableSize)
        {
            // Largeur : l'élément mesuré doit tenir toutes les colonnes, sinon le défilement
            // horizontal du ScrollViewer serait sans effet.
            double width;
            // Under unbounded width there is no viewport to share. Laying out against 0 gives star
            // columns only their minimum width, and the sum then becomes the desired width.
            if (double.IsInfinity(availableSize.Width))
            {
                // This pass only produces TotalColumnsWidth; the real layout follows at the next
                // call, once the width is settled.
                UpdateColumnLayout(0);
                width = TotalColumnsWidth;
            }
            else
            {
                width = availableSize.Width;
            }

            // With unbounded height, the desired height covers header, filter band, every row and
            // footer. For example, 30 + 0 + 1000 × 20 + 0 = 20030.
            double height = double.IsInfinity(availableSize.Height)
                ? ContentTop + RowCount * RowHeight + FooterBandHeight
                : availableSize.Height;

            UpdateColumnLayout(width);
            UpdateScrollInfo(new Size(width, height));
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            UpdateColumnLayout(finalSize.Width);
            UpdateScrollInfo(finalSize);
            ArrangeTemplateCells(finalSize);
            UpdateFilterRow();
            if (_editRow >= 0) ArrangeEditor();
            return finalSize;
        }

        /// <summary>
        /// Calcule la largeur de chaque colonne pour la largeur de viewport donnée.
        /// </summary>
        private void UpdateColumnLayout(double available)
        {
            var columns = _owner.Columns;
            double fixedWidth = 0;
            int starCount = 0;

            foreach (GridColumn column in columns)
            {
                if (column.SizeMode == GridSizeMode.Fixed)
                {
                    fixedWidth += Clamp(column.Width, column.MinimumWidth, column.MaximumWidth);
                }
                else
                {
                    starCount++;
                }
            }

            // Star columns share what is left after the fixed columns, then each share is clamped
            // to its own range. With 800 available, 300 fixed and 2 star columns, each gets 250.
            // If fixed widths exceed the space, remaining becomes 0 and star columns fall back to
            // their minimum width.
            double remaining = Math.Max(0, available - fixedWidth);
            double star = starCount > 0 ? remaining / starCount : 0;

            double offset = 0;
            foreach (GridColumn column in columns)
            {
                double width = column.SizeMode == GridSizeMode.Fixed
                    ? Clamp(column.Width, column.MinimumWidth, column.MaximumWidth)
                    : Clamp(star, column.MinimumWidth, column.MaximumWidth);
                column.ActualWidth = width;
                column.Offset = offset;
                offset += width;
            }
        }

        /// <summary>
        /// Met à jour étendue et viewport du <see cref="IScrollInfo"/>.
        /// </summary>
        private void UpdateScrollInfo(Size viewport)
        {
            // The vertical viewport is only the scrolling band, excluding the header, filter band
            // and footer. Offsets and page sizes are measured against this band, not the full
            // height.
            double contentHeight = Math.Max(0, viewport.Height - ContentTop - FooterBandHeight);
            Size newExtent = new Size(TotalColumnsWidth, RowCount * RowHeight);
            Size newViewport = new Size(viewport.Width, contentHeight);

            bool changed = newExtent != _extent || newViewport != _viewport;
            _extent = newExtent;
            _viewport = newViewport;

            // Recadrer les décalages sans jamais rendre le contenu inaccessible.
            double maxVertical = Math.Max(0, _extent.Height - _viewport.Height);
            double clampedVertical = Clamp(_verticalOffset, 0, maxVertical);
            if (clampedVertical != _verticalOffset)
            {
                _verticalOffset = clampedVertical;
                changed = true;
            }

            double maxHorizontal = Math.Max(0, _extent.Width - viewport.Width);
            double clampedHorizontal = Clamp(_horizontalOffset, 0, maxHorizontal);
            if (clampedHorizontal != _horizontalOffset)
            {
                _horizontalOffset = clampedHorizontal;
                changed = true;
            }

            // The ScrollViewer is notified only on a real change, so its bars are not refreshed on
            // every arrange.
            if (changed)
            {
                ScrollOwner?.InvalidateScrollInfo();
            }
        }

        /// <summary>
        /// Met en place les cellules de gabarit visibles en recyclant les éléments. Comme seules
        /// les lignes visibles sont traitées, on ne crée que quelques centaines d'éléments
        /// d'interface, ce qui maintient la fluidité du défilement sur plus de <c>100 000</c>
        /// enregistrements.
        /// </summary>
        private void ArrangeTemplateCells(Size finalSize)
        {
            var columns = _owner.Columns;
            IList view = View;
            double top = ContentTop;
            double rowHeight = RowHeight;
            double contentHeight = Math.Max(0, finalSize.Height - top - FooterBandHeight);
            int frozen = FrozenCount;
            double frozenWidth = FrozenWidth;
            double hOffset = _horizontalOffset;

            var needed = new HashSet<long>();

            if (view != null && view.Count > 0 && contentHeight > 0)
            {
                // First and last visible rows come straight from the offset. With offset 45, row
                // height 20 and content height 100, first = floor(45 / 20) = 2 and last = ceil(145
                // / 20) − 1 = 7. Rows 2 and 7 are both partly visible.
                int firstRow = (int)Math.Floor(_verticalOffset / rowHeight);
                int lastRow = (int)Math.Ceiling((_verticalOffset + contentHeight) / rowHeight) - 1;
                if (firstRow < 0)
                {
                    firstRow = 0;
                }
                // This keeps the last row inside the data when the viewport is taller than the
                // remaining rows. If RowCount is smaller than the view count, this bound also
                // wins.
                if (lastRow > RowCount - 1)
                {
                    lastRow = RowCount - 1;
                }

                for (int c = 0; c < columns.Count; c++)
                {
                    if (!(columns[c] is GridTemplateColumn tcol) || tcol.CellTemplate == null)
                    {
                        continue;
                    }

                    bool frozenCol = c < frozen;
                    double cellX = frozenCol ? tcol.Offset : tcol.Offset - hOffset;

                    // Clip du panneau défilant pour une colonne centrale hors de l'écran à
                    // gauche. Le panneau figé se suffit et n'en demande pas.
                    double clipLeft = frozenCol ? 0 : Math.Max(0, frozenWidth - cellX);

                    double cellWidth = tcol.ActualWidth;

                    for (int r = firstRow; r <= lastRow; r++)
                    {
                        if (view[r] is GridGroupRow)
                        {
                            continue; // pas de contenu de cellule dans les lignes d'en-tête de groupe
                        }

                        // Each visible template cell is keyed by its row shifted left 16 bits,
                        // OR-ed with its column index. Row 3, column 2 gives 3 × 65536 + 2 =
                        // 196610. The low 16 bits hold the column, so keys stay distinct only
                        // while the column index is below 65536. The same cell keeps the same key
                        // across passes, which is what lets its presenter be reused.
                        long key = ((long)r << 16) | (uint)c;
                        needed.Add(key);

                        double cellY = top + ((r * rowHeight) - _verticalOffset);
                        Rect bounds = new Rect(cellX, cellY, cellWidth, rowHeight);

                        if (!_activeCells.TryGetValue(key, out ContentPresenter presenter))
                        {
                            presenter = RentPresenter();
                            presenter.ContentTemplate = tcol.CellTemplate;
                            presenter.Content = view[r];
                            _activeCells[key] = presenter;
                        }

                        // Clip en haut (ligne partiellement cachée sous l'en-tête), en bas (sous le
                        // bandeau de totaux) et à gauche (sous les colonnes figées). Le rectangle est
                        // relatif à la cellule.
                        double topInCell = Math.Max(0, top - cellY);
                        double bottomInCell = Math.Min(rowHeight, top + contentHeight - cellY);
                        if (topInCell > 0 || clipLeft > 0 || bottomInCell < rowHeight)
                        {
                            presenter.Clip = new RectangleGeometry(new Rect(
                                clipLeft,
                                topInCell,
                                Math.Max(0, cellWidth - clipLeft),
                                Math.Max(0, bottomInCell - topInCell)));
                        }
                        else
                        {
                            presenter.Clip = null;
                        }

                        // Cells are measured and arranged every pass, even when reused, because
                        // scrolling changes their position and clip without changing their key.
                        presenter.Measure(new Size(bounds.Width, bounds.Height));
                        presenter.Arrange(bounds);
                    }
                }
            }

            // Presenters for cells that left the view go back to the pool. This keeps the child
            // count near the number of visible template cells, not the number of rows.
            RecycleCellsExcept(needed);
        }

        /// <summary>
        /// Retire un élément du pool ou en crée un nouveau.
        /// </summary>
        private ContentPresenter RentPresenter()
        {
            if (_cellPool.Count > 0)
            {
                // Pooled presenters stay in Children and are only collapsed. Renting one again
                // only has to make it visible, without adding a new visual child.
                ContentPresenter reused = _cellPool.Dequeue();
                reused.Visibility = Visibility.Visible;
                return reused;
            }

            ContentPresenter created = new ContentPresenter();
            Children.Add(created);
            return created;
        }

        /// <summary>
        /// Renvoie dans le pool les éléments de cellule qui ne sont plus requis.
        /// </summary>
        private void RecycleCellsExcept(HashSet<long> needed)
        {
            // Every key in needed has just been put into _activeCells, so needed is a subset of
            // it. Equal counts therefore mean the two sets are identical and nothing is stale.
            // This shortcut skips the scan on the common pass where scrolling did not change the
            // visible cells.
            if (_activeCells.Count == needed.Count)
            {
                return;
            }

            List<long> stale = null;
            foreach (KeyValuePair<long, ContentPresenter> pair in _activeCells)
            {
                if (!needed.Contains(pair.Key))
                {
                    (stale ?? (stale = new List<long>())).Add(pair.Key);
                }
            }
            if (stale == null)
            {
                return;
            }
            foreach (long key in stale)
            {
                ContentPresenter presenter = _activeCells[key];
                _activeCells.Remove(key);
                Recycle(presenter);
            }
        }

        private void RecycleAllCells()
        {
            foreach (KeyValuePair<long, ContentPresenter> pair in _activeCells)
            {
                Recycle(pair.Value);
            }
            _activeCells.Clear();
        }

        private void Recycle(ContentPresenter presenter)
        {
            // Content and template are cleared so a pooled presenter holds no reference to a
            // record. The clip is reset so the next use does not inherit a stale clip.
            presenter.Content = null;
            presenter.ContentTemplate = null;
            presenter.Clip = null;
            presenter.Visibility = Visibility.Collapsed;
            _cellPool.Enqueue(presenter);
        }

        // ====== bande des filtres (enfants directs du panneau) ==============================

        /// <summary>
        /// Met en place la bande des filtres : un contrôle de filtre par colonne filtrable, en
        /// ordre fixe, figé pour les colonnes située avant <see cref="SpDataGrid.FrozenColumnCount"/>,
        /// défilant pour les autres, et masqué lorsque le filtrage est inactif.
        /// </summary>
        private void UpdateFilterRow()
        {
            if (!_owner.ShowFilterRow)
            {
                foreach (KeyValuePair<GridColumn, TextBox> pair in _filterBoxes)
                {
                    pair.Value.Visibility = Visibility.Collapsed;
                }
                return;
            }

            double top = HeaderHeight;
            double bandHeight = Math.Max(0, _owner.FilterRowHeight);
            double lineMax = Math.Max(0, bandHeight - 10);
            int frozen = FrozenCount;
            double frozenWidth = FrozenWidth;
            double hOffset = _horizontalOffset;
            var columns = _owner.Columns;

            for (int c = 0; c < columns.Count; c++)
            {
                GridColumn column = columns[c];
                if (!column.AllowFiltering)
                {
                    if (_filterBoxes.TryGetValue(column, out TextBox hidden))
                    {
                        hidden.Visibility = Visibility.Collapsed;
                    }
                    continue;
                }

                TextBox box = GetOrCreateFilterBox(column);
                box.Visibility = Visibility.Visible;

                bool frozenCol = c < frozen;
                double cellX = (frozenCol ? column.Offset : column.Offset - hOffset) + 5;
                // The box is inset 5 units on each side, so it stays between column separators.
                // lineMax leaves 5 units above and below within the band.
                double cellWidth = Math.Max(0, column.ActualWidth - 10); // retrait des bordures
                Rect bounds = new Rect(cellX, top + ((bandHeight - lineMax) / 2), cellWidth, lineMax);

                // Clip horizontal uniquement pour les contrôles de filtre défilants.
                double clipLeft = frozenCol ? 0 : Math.Max(0, frozenWidth - cellX);
                // Only scrolling filter boxes that slide under the frozen block are clipped.
                // Frozen ones always sit fully visible.
                box.Clip = clipLeft > 0
                    ? new RectangleGeometry(new Rect(clipLeft, 0, Math.Max(0, cellWidth - clipLeft), lineMax))
                    : null;

                box.Measure(new Size(bounds.Width, bounds.Height));
                box.Arrange(bounds);
            }
        }

        /// <summary>
        /// Retourne le contrôle de filtre de la colonne donnée, en le créant et en l'enregistrant comme
        /// enfant visuel direct du panneau au premier accès.
        /// </summary>
        private TextBox GetOrCreateFilterBox(GridColumn column)
        {
            if (_filterBoxes.TryGetValue(column, out TextBox existing))
            {
                return existing;
            }

            TextBox box = new TextBox
            {
                Tag = column,
                BorderBrush = _owner.HeaderSeparatorBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 1, 4, 1),
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            box.TextChanged += OnFilterTextChanged;
            _filterBoxes[column] = box;
            Children.Add(box);
            return box;
        }

        /// <summary>
        /// Répercute la saisie d'un contrôle de filtre dans <see cref="SpDataGrid.SetColumnFilter"/>,
        /// la colonne propriétaire étant prise dans <see cref="FrameworkElement.Tag"/>.
        /// </summary>
        private void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            var box = (TextBox)sender;
            _owner.SetColumnFilter((GridColumn)box.Tag, box.Text);
        }

        // ====== édition en ligne (une seule zone de saisie recyclée) =====================================

        /// <summary>
        /// Retourne la zone de saisie, l'enregistrant comme enfant visuel direct du panneau à
        /// la première utilisation. Réutilisée pour toutes les modifications en ligne.
        /// </summary>
        private TextBox EnsureEditor()
        {
            if (_editor == null)
            {
                _editor = new TextBox
                {
                    Padding = new Thickness(6, 0, 2, 0),
                    BorderThickness = new Thickness(1.5),
                    BorderBrush = _owner.SelectionStroke,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Visibility = Visibility.Collapsed,
                };
                _editor.KeyDown += OnEditorKeyDown;
                _editor.LostKeyboardFocus += (_, __) => CommitEdit();
                Children.Add(_editor);
            }
            return _editor;
        }

        /// <summary>
        /// Démarre l'édition en ligne d'une cellule : la zone de saisie est placée exactement sur
        /// la cellule, remplie avec la valeur en clair, sélectionnée et recevant le focus.
        /// Toute édition en cours est d'abord validée.
        /// </summary>
        /// <param name="row">Indice de la ligne visible.</param>
        /// <param name="column">Colonne à éditer ; ignoré si sa saisie est refusée.</param>
        private void BeginEdit(int row, GridColumn column)
        {
            IList view = View;
            if (view == null || row < 0 || row >= view.Count)
            {
                return;
            }
            object record = view[row];
            if (record is GridGroupRow || column == null || !column.CanEdit)
            {
                return;
            }

            // Any running edit is committed before the new target is recorded. Committing
            // afterwards would write the old text into the new cell.
            CommitEdit(); // une seule édition à la fois
            _editRow = row;
            _editColumn = column;
            TextBox box = EnsureEditor();
            box.Text = column.GetEditText(record, _owner.Culture);
            box.Visibility = Visibility.Visible;
            ArrangeEditor();
            box.Focus();
            box.SelectAll();
        }

        /// <summary>
        /// Valide l'édition en cours : transmet le texte saisi à la colonne, qui met à jour
        /// l'enregistrement, puis quitte le mode édition. Sans effet en cas d'appel réentrant
        /// ou sans édition en cours.
        /// </summary>
        private void CommitEdit()
        {
            if (_editRow < 0 || _committing)
            {
                return;
            }
            // The guard stops re-entry. Hiding the editor or moving focus raises
            // LostKeyboardFocus, which calls CommitEdit again while this commit is still running.
            _committing = true;

            IList view = View;
            if (view != null && _editRow < view.Count && _editColumn != null && _editor != null)
            {
                _editColumn.SetEditedText(view[_editRow], _editor.Text, _owner.Culture);
            }
            // EndEdit runs before the flag is cleared. Any focus change it triggers then finds
            // _editRow at -1 or _committing set, and writes nothing twice.
            EndEdit();
            _committing = false;
            InvalidateVisual();
        }

        /// <summary>
        /// Abandonne l'édition en cours sans rien enregistrer.
        /// </summary>
        private void CancelEdit()
        {
            EndEdit();
        }

        /// <summary>
        /// Masque la zone de saisie et quitte le mode édition.
        /// </summary>
        private void EndEdit()
        {
            if (_editor != null)
            {
                _editor.Visibility = Visibility.Collapsed;
            }
            _editRow = -1;
            _editColumn = null;
        }

        /// <summary>
        /// Place la zone de saisie sur la cellule en cours d'édition : mêmes décalages horizontaux
        /// et verticaux que le dessin et les cellules de gabarit, donc alignée avec la ligne.
        /// </summary>
        private void ArrangeEditor()
        {
            if (_editor == null || _editRow < 0 || _editColumn == null)
            {
                return;
            }
            int idx = _owner.Columns.IndexOf(_editColumn);
            if (idx < 0)
            {
                return;
            }

            double cellX = idx < FrozenCount ? _editColumn.Offset : _editColumn.Offset - _horizontalOffset;
            double cellY = ContentTop + ((_editRow * RowHeight) - _verticalOffset);
            Rect bounds = new Rect(cellX, cellY, _editColumn.ActualWidth, RowHeight);
            _editor.Measure(new Size(bounds.Width, bounds.Height));
            _editor.Arrange(bounds);
        }

        /// <summary>
        /// Gère les touches dans la zone de saisie : Entrée valide, Échap abandonne et rend le focus à
        /// la surface, Tabulation valide puis passe à la colonne éditable suivante de la même ligne.
        /// </summary>
        private void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter commits first, then returns focus to the surface. The editor losing focus
                // causes a second CommitEdit call, which does nothing because the edit has already
                // ended.
                CommitEdit();
                Focus();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                // Escape ends the edit without calling SetEditedText. The following Focus() makes
                // the editor lose focus, but by then _editRow is -1, so the LostKeyboardFocus
                // commit does nothing.
                CancelEdit();
                Focus();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Tab)
            {
                // The row and the next column are read before CommitEdit, because EndEdit resets
                // _editRow to -1 and _editColumn to null.
                int row = _editRow;
                GridColumn next = NextEditableColumn(_editColumn);
                CommitEdit();
                if (next != null)
                {
                    BeginEdit(row, next);
                }
                else
                {
                    Focus();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Retourne la prochaine colonne éditable après la colonne donnée dans l'ordre
        /// d'affichage, ou <c>null</c> s'il n'y en a plus.
        /// </summary>
        private GridColumn NextEditableColumn(GridColumn from)
        {
            var columns = _owner.Columns;
            for (int i = columns.IndexOf(from) + 1; i < columns.Count; i++)
            {
                if (columns[i].CanEdit)
                {
                    return columns[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Efface tous les textes de filtre par colonne ; chaque effacement passe par
        /// <see cref="SpDataGrid.SetColumnFilter"/>.
        /// </summary>
        public void ClearFilterInputs()
        {
            foreach (KeyValuePair<GridColumn, TextBox> pair in _filterBoxes)
            {
                pair.Value.Text = string.Empty;
            }
        }

        // ====== dessin des cellules visibles =======================================================

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            dc.DrawRectangle(_owner.SurfaceBackground, null, new Rect(0, 0, width, height));

            var columns = _owner.Columns;
            IList view = View;
            double rowHeight = RowHeight;
            double headerHeight = HeaderHeight;
            double top = ContentTop;
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            CultureInfo culture = _owner.Culture;

            Typeface cellTypeface = _owner.CellTypeface;
            double cellFontSize = Math.Max(1d, _owner.FontSize);

            int frozen = FrozenCount;
            double frozenWidth = FrozenWidth;
            double hOffset = _horizontalOffset;
            double footer = FooterBandHeight;
            double contentH = Math.Max(0, height - top - footer);

            // ----- lignes -----
            if (view != null && view.Count > 0 && contentH > 0)
            {
                // Lignes visibles calculées directement depuis le décalage vertical (O(1)),
                // sans parcourir l'ensemble des enregistrements.
                int first = (int)Math.Floor(_verticalOffset / rowHeight);
                int last = (int)Math.Ceiling((_verticalOffset + contentH) / rowHeight) - 1;
                if (first < 0)
                {
                    first = 0;
                }
                if (last > RowCount - 1)
                {
                    last = RowCount - 1;
                }

                // All rows are clipped to the content band. A partly scrolled row can then never
                // paint over the header or footer, which are drawn after it anyway.
                dc.PushClip(new RectangleGeometry(new Rect(0, top, width, contentH)));

                for (int row = first; row <= last; row++)
                {
                    double rowY = top + ((row * rowHeight) - _verticalOffset);
                    object record = view[row];

                    if (record is GridGroupRow group)
                    {
                        // ----- ligne d'en-tête de groupe -----
                        Brush groupBack = row == _hoverIndex ? _owner.HoverBrush : _owner.GroupHeaderBackground;
                        dc.DrawRectangle(groupBack, null, new Rect(0, rowY, width, rowHeight));

                        bool collapsed = _owner.IsGroupCollapsed(group.Key);
                        DrawChevron(dc, 14, rowY + rowHeight / 2, collapsed, _owner.GroupHeaderForeground);

                        string text = group.Key + "   (" + group.Count + ")";
                        DrawText(dc, text, 24, rowY, width - 24, rowHeight, 0,
                            TextAlignment.Left, _owner.HeaderTypeface, cellFontSize, _owner.GroupHeaderForeground, dpi);

                        dc.DrawLine(_owner.RowLinePen, new Point(0, rowY + rowHeight), new Point(width, rowY + rowHeight));
                    }
                    else
                    {
                        // ----- ligne d'enregistrement -----
                        Brush rowBack = ResolveRowBackground(row, record);
                        if (rowBack != null)
                        {
                            dc.DrawRectangle(rowBack, null, new Rect(0, rowY, width, rowHeight));
                        }

                        // Colonnes défilantes : décalées du défilement horizontal, clippées à droite des figées.
                        if (frozen < columns.Count)
                        {
                            dc.PushClip(new RectangleGeometry(
                                new Rect(frozenWidth, rowY, Math.Max(0, width - frozenWidth), rowHeight)));
                            for (int c = frozen; c < columns.Count; c++)
                            {
                                GridColumn column = columns[c];
                                DrawCell(dc, column, record, column.Offset - hOffset, rowY, column.ActualWidth,
                                    rowHeight, cellTypeface, cellFontSize, _owner.RowForeground, culture, dpi);
                            }
                            dc.Pop();
                        }

                        // Colonnes figées : dessinées en dernier, par-dessus les colonnes défilantes.
                        for (int c = 0; c < frozen; c++)
                        {
                            GridColumn column = columns[c];
                            DrawCell(dc, column, record, column.Offset, rowY, column.ActualWidth, rowHeight,
                                cellTypeface, cellFontSize, _owner.RowForeground, culture, dpi);
                        }

                        dc.DrawLine(_owner.RowLinePen, new Point(0, rowY + rowHeight), new Point(width, rowY + rowHeight));

                        // Anneau de focus clavier autour de la ligne sélectionnée.
                        if (IsKeyboardFocused && row == _owner.SelectedIndex)
                        {
                            dc.DrawRectangle(null, FocusPen(), new Rect(1, rowY + 1, Math.Max(0, width - 2), Math.Max(0, rowHeight - 2)));
                        }
                    }
                }

                dc.Pop();
            }

            // ----- en-têtes (au-dessus des lignes) -----
            if (headerHeight > 0)
            {
                dc.DrawRectangle(_owner.HeaderBackground, null, new Rect(0, 0, width, headerHeight));

                Typeface headerTypeface = _owner.HeaderTypeface;

                if (frozen < columns.Count)
                {
                    dc.PushClip(new RectangleGeometry(new Rect(frozenWidth, 0, Math.Max(0, width - frozenWidth), headerHeight)));
                    for (int c = frozen; c < columns.Count; c++)
                    {
                        GridColumn column = columns[c];
                        double x = column.Offset - hOffset;
                        if (_isReordering && column == _pressColumn)
                        {
                            dc.DrawRectangle(_owner.HoverBrush, null, new Rect(x, 0, column.ActualWidth, headerHeight));
                        }
                        DrawHeaderCell(dc, column, x, column.ActualWidth, headerHeight, headerTypeface, cellFontSize, dpi);
                    }
                    dc.Pop();
                }

                for (int c = 0; c < frozen; c++)
                {
                    GridColumn column = columns[c];
                    if (_isReordering && column == _pressColumn)
                    {
                        dc.DrawRectangle(_owner.HoverBrush, null, new Rect(column.Offset, 0, column.ActualWidth, headerHeight));
                    }
                    DrawHeaderCell(dc, column, column.Offset, column.ActualWidth, headerHeight, headerTypeface, cellFontSize, dpi);
                }

                dc.DrawLine(_owner.HeaderLinePen, new Point(0, headerHeight), new Point(width, headerHeight));
            }

            // ----- bande des filtres -----
            // Dessinée après les en-têtes pour passer au-dessus ; ses contrôles sont des
            // enfants directs du panneau, positionnés par UpdateFilterRow lors de la mise
            // en page.
            if (FilterBandHeight > 0)
            {
                // The filter band is drawn after the headers and covers the area under them. The
                // text boxes themselves are children placed in UpdateFilterRow.
                dc.DrawRectangle(_owner.FilterRowBackground, null, new Rect(0, headerHeight, width, FilterBandHeight));
                dc.DrawLine(_owner.HeaderLinePen, new Point(0, top), new Point(width, top));
            }

            // ----- bandeau de totaux : bas du panneau, hors défilement -----
            // Bande propre dans le panneau des lignes, avec son propre fond, trait
            // séparateur en tête. Affiche les récapitulatifs des colonnes.
            if (footer > 0)
            {
                // The footer sits at the bottom of the panel and does not scroll vertically. Its
                // scrolling columns still follow the horizontal offset.
                double footerTop = height - footer;
                dc.DrawRectangle(_owner.SummaryBackground, null, new Rect(0, footerTop, width, footer));
                dc.DrawLine(_owner.HeaderLinePen, new Point(0, footerTop), new Point(width, footerTop));

                Typeface footerTypeface = _owner.HeaderTypeface;
                if (frozen < columns.Count)
                {
                    dc.PushClip(new RectangleGeometry(new Rect(frozenWidth, footerTop, Math.Max(0, width - frozenWidth), footer)));
                    for (int c = frozen; c < columns.Count; c++)
                    {
                        GridColumn column = columns[c];
                        string text = _owner.GetSummaryText(column);
                        if (!string.IsNullOrEmpty(text))
                        {
                            DrawText(dc, text, column.Offset - hOffset, footerTop, column.ActualWidth, footer, 0,
                                column.TextAlignment, footerTypeface, cellFontSize, _owner.SummaryForeground, dpi);
                        }
                    }
                    dc.Pop();
                }
                for (int c = 0; c < frozen; c++)
                {
                    GridColumn column = columns[c];
                    string text = _owner.GetSummaryText(column);
                    if (!string.IsNullOrEmpty(text))
                    {
                        DrawText(dc, text, column.Offset, footerTop, column.ActualWidth, footer, 0,
                            column.TextAlignment, footerTypeface, cellFontSize, _owner.SummaryForeground, dpi);
                    }
                }
            }

            // ----- coupure des colonnes figées -----
            if (frozen > 0 && frozen < columns.Count)
            {
                dc.DrawLine(_owner.HeaderLinePen, new Point(frozenWidth, 0), new Point(frozenWidth, height));
            }

            // ----- indicateur d'insertion du glisser-déposer -----
            if (_isReordering)
            {
                double insX = InsertionBoundaryX(_reorderInsertion, width);
                // The drop line is drawn on top of everything, at the left edge of the column at
                // the insertion index.
                dc.DrawLine(new Pen(_owner.SelectionStroke, 2), new Point(insX, 0), new Point(insX, height));
            }
        }

        /// <summary>
        /// Fond d'une ligne d'enregistrement : sélection, puis survol, puis fond propre à
        /// l'enregistrement, puis alternance des lignes impaires ; <c>null</c> sinon.
        /// </summary>
        private Brush ResolveRowBackground(int index, object record)
        {
            // Order of precedence: selection, then hover, then record brush, then striping. A
            // selected row therefore never shows its record colour.
            if (index == _owner.SelectedIndex)
            {
                return _owner.SelectionBrush;
            }
            if (index == _hoverIndex)
            {
                return _owner.HoverBrush;
            }
            Brush recordBrush = _owner.GetRecordBackground(record);
            if (recordBrush != null)
            {
                return recordBrush;
            }
            // Only odd view indices get the alternate brush. Group header rows count in this
            // index, so the striping follows view positions, not records.
            if ((index & 1) == 1)
            {
                return _owner.AlternateRowBrush;
            }
            return null;
        }

        /// <summary>
        /// Crayon semi-transparent du repère des cellules éditables, dérivé du trait donné ;
        /// repli bleu si le trait n'est pas résolu.
        /// </summary>
        private static System.Windows.Media.Pen CreerStyloRepere(System.Windows.Media.Brush trait)
        {
            System.Windows.Media.Brush b = trait != null
                ? trait.Clone()
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x54, 0xB7));
            // The brush is cloned before opacity is set, so the shared selection stroke is left
            // unchanged. Freezing both brush and pen lets them be used across renders without
            // change tracking.
            b.Opacity = 0.45;
            b.Freeze();
            var p = new System.Windows.Media.Pen(b, 1);
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Dessine une valeur de colonne au point donné. Une <see cref="GridCheckBoxColumn"/> dessine
        /// une case à cocher à la place du texte.
        /// </summary>
        private void DrawCell(DrawingContext dc, GridColumn column, object record, double x, double y, double cellWidth,
            double cellHeight, Typeface typeface, double fontSize, Brush foreground, CultureInfo culture, double pixelsPerDip)
        {
            if (column is GridCheckBoxColumn checkColumn)
            {
                DrawCheckBox(dc, checkColumn.GetChecked(record), x, y, cellWidth, cellHeight);
                return;
            }

            // Les cellules de gabarit sont des ContentPresenter placés par ArrangeTemplateCells ;
            // rien à dessiner ici.
            if (column is GridTemplateColumn)
            {
                return;
            }

            // Repère des cellules éditables : cadre arrondi discret autour de la valeur, dérivé du
            // trait de sélection, repli bleu si non résolu.
            if (column.ShowEditCue && column.CanEdit && cellWidth > 8 && cellHeight > 10)
            {
                // The pen is created on the first use and reused for every later cell.
                if (_editCuePen == null) _editCuePen = CreerStyloRepere(_owner.SelectionStroke);
                dc.DrawRoundedRectangle(_owner.CheckBoxBackground, _editCuePen,
                    new Rect(x + 3.5, y + 5.5, cellWidth - 7, cellHeight - 11), 4, 4);
            }

            string text = column.GetDisplayText(record, culture);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            DrawText(dc, text, x, y, cellWidth, cellHeight, 0, column.TextAlignment,
                typeface, fontSize, foreground, pixelsPerDip);
        }

        /// <summary>
        /// Dessine le titre d'une colonne dans une cellule d'en-tête, avec place pour la
        /// flèche de tri éventuelle.
        /// </summary>
        private void DrawHeaderCell(DrawingContext dc, GridColumn column, double x, double cellWidth, double headerHeight,
            Typeface typeface, double fontSize, double pixelsPerDip)
        {
            bool isSorted = column == _owner.SortColumn;
            double rightInset = isSorted ? SortArrowSlot : 0;

            DrawText(dc, column.HeaderText, x, 0, cellWidth, headerHeight, rightInset,
                column.TextAlignment, typeface, fontSize, _owner.HeaderForeground, pixelsPerDip);

            if (isSorted)
            {
                // The arrow centre is 8 units left of the right padding. For a header ending at
                // 200, the centre is at 200 − 10 − 8 = 182, which falls inside the reserved
                // 16-unit slot.
                DrawSortArrow(dc, x + cellWidth - CellPaddingX - 8, headerHeight / 2, _owner.SortDescending);
            }
        }

        // ----- utilitaires de dessin -----------------------------------------------------

        /// <summary>
        /// Dessine un texte d'une ligne, tronqué, dans la zone allouée à une cellule.
        /// </summary>
        /// <param name="dc">Contexte de dessin.</param>
        /// <param name="text">Texte à afficher ; rien n'est dessiné s'il est vide.</param>
        /// <param name="x">Abscisse de l'angle supérieur gauche de la cellule.</param>
        /// <param name="y">Ordonnée de l'angle supérieur gauche de la cellule.</param>
        /// <param name="cellWidth">Largeur de la cellule.</param>
        /// <param name="cellHeight">Hauteur de la cellule pour le centrage vertical du texte.</param>
        /// <param name="rightInset">Largeur réservée à droite en pixels (emplacement du tri).</param>
        /// <param name="alignment">Alignement horizontal du texte.</param>
        /// <param name="typeface">Police du texte.</param>
        /// <param name="fontSize">Taille de la police.</param>
        /// <param name="foreground">Pinceau de texte.</param>
        /// <param name="pixelsPerDip">Facteur d'échelle en pixels par unité indépendante de
        /// l'appareil, issu du dpi du moniteur.</param>
        private static void DrawText(DrawingContext dc, string text, double x, double y, double cellWidth,
            double cellHeight, double rightInset, TextAlignment alignment, Typeface typeface, double fontSize,
            Brush foreground, double pixelsPerDip)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Text width is the cell minus padding on both sides and any right inset. A 100-wide
            // sorted header leaves 100 − 20 − 16 = 64. At 0 or below nothing is drawn, so no
            // FormattedText gets a non-positive MaxTextWidth.
            double textWidth = cellWidth - CellPaddingX * 2 - rightInset;
            if (textWidth <= 0)
            {
                return;
            }

            FormattedText formatted = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                foreground,
                pixelsPerDip)
            {
                MaxTextWidth = textWidth,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
                TextAlignment = alignment,
            };

            double textX = x + CellPaddingX;
            // Vertical centring uses the measured text height. With cell height 28 and text height
            // 16, the text starts 6 below the cell top.
            double textY = y + (cellHeight - formatted.Height) / 2;
            dc.DrawText(formatted, new Point(textX, textY));
        }

        /// <summary>
        /// Dessine une flèche de déroulement : pointant à droite si <paramref name="collapsed"/>,
        /// sinon pointant vers le bas.
        /// </summary>
        /// <param name="dc">Contexte de dessin.</param>
        /// <param name="x">Abscisse du bord gauche du triangle.</param>
        /// <param name="centerY">Ordonnée du centre vertical du triangle.</param>
        /// <param name="collapsed">Vrai pour le triangle orienté vers la droite.</param>
        /// <param name="brush">Pinceau de remplissage.</param>
        private void DrawChevron(DrawingContext dc, double x, double centerY, bool collapsed, Brush brush)
        {
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                if (collapsed)
                {
                    // Triangle pointant à droite.
                    context.BeginFigure(new Point(x, centerY - 5), isFilled: true, isClosed: true);
                    context.LineTo(new Point(x + 6, centerY), isStroked: true, isSmoothJoin: false);
                    context.LineTo(new Point(x, centerY + 5), isStroked: true, isSmoothJoin: false);
                }
                else
                {
                    // Triangle pointant en bas.
                    context.BeginFigure(new Point(x - 1, centerY - 2), isFilled: true, isClosed: true);
                    context.LineTo(new Point(x + 9, centerY - 2), isStroked: true, isSmoothJoin: false);
                    context.LineTo(new Point(x + 4, centerY + 4), isStroked: true, isSmoothJoin: false);
                }
            }
            geometry.Freeze();
            dc.DrawGeometry(brush, null, geometry);
        }

        /// <summary>
        /// Dessine une flèche de tri centrée sur <paramref name="centerX"/> et
        /// <paramref name="centerY"/>, pointant vers le haut si
        /// <paramref name="descending"/> est faux.
        /// </summary>
        /// <param name="dc">Contexte de dessin.</param>
        /// <param name="centerX">Abscisse du centre horizontal du triangle.</param>
        /// <param name="centerY">Ordonnée du centre vertical du triangle.</param>
        /// <param name="descending">Vrai pour le triangle renversé, tri descendant.</param>
        private void DrawSortArrow(DrawingContext dc, double centerX, double centerY, bool descending)
        {
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                if (descending)
                {
                    context.BeginFigure(new Point(centerX - 4, centerY - 2.5), isFilled: true, isClosed: true);
                    context.LineTo(new Point(centerX + 4, centerY - 2.5), isStroked: true, isSmoothJoin: false);
                    context.LineTo(new Point(centerX, centerY + 2.5), isStroked: true, isSmoothJoin: false);
                }
                else
                {
                    context.BeginFigure(new Point(centerX, centerY - 2.5), isFilled: true, isClosed: true);
                    context.LineTo(new Point(centerX + 4, centerY + 2.5), isStroked: true, isSmoothJoin: false);
                    context.LineTo(new Point(centerX - 4, centerY + 2.5), isStroked: true, isSmoothJoin: false);
                }
            }
            geometry.Freeze();
            dc.DrawGeometry(_owner.HeaderForeground, null, geometry);
        }

        /// <summary>
        /// Dessine la case à cocher d'une colonne booléenne : carré arrondi centré dans la
        /// cellule, avec une coche si <paramref name="isChecked"/> est vrai.
        /// </summary>
        /// <param name="dc">Contexte de dessin.</param>
        /// <param name="isChecked">Vrai pour tracer la coche.</param>
        /// <param name="x">Abscisse du bord gauche de la cellule.</param>
        /// <param name="y">Ordonnée du bord supérieur de la cellule.</param>
        /// <param name="cellWidth">Largeur de la cellule.</param>
        /// <param name="cellHeight">Hauteur de la cellule.</param>
        private void DrawCheckBox(DrawingContext dc, bool? isChecked, double x, double y, double cellWidth, double cellHeight)
        {
            const double size = 16;
            // The 16-unit box is centred in the cell. For a 60 × 28 cell at (0, 0), the box starts
            // at (22, 6).
            double boxX = x + (cellWidth - size) / 2;
            double boxY = y + (cellHeight - size) / 2;
            Rect box = new Rect(boxX, boxY, size, size);

            dc.DrawRoundedRectangle(_owner.CheckBoxBackground, new Pen(_owner.RowForeground, 1.2), box, 3, 3);

            // Seul l'état vrai trace la coche.
            if (isChecked == true)
            {
                Pen tickPen = new Pen(_owner.SelectionStroke, 2)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                };
                dc.DrawLine(tickPen, new Point(boxX + 3.5, boxY + 8.5), new Point(boxX + 6.5, boxY + 11.5));
                dc.DrawLine(tickPen, new Point(boxX + 6.5, boxY + 11.5), new Point(boxX + 12.5, boxY + 4.5));
            }
        }

        // ====== gestion de la souris (défilement, survol, tri, redimensionnement) ============

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.GetPosition(this);

            if (_isResizing)
            {
                // Width follows the pointer's total travel since the press, not the delta of each
                // move, so rounding does not accumulate. The clamp keeps it in the column's range.
                double width = _resizeStartWidth + (p.X - _resizeStartX);
                _resizeColumn.Width = Clamp(width, _resizeColumn.MinimumWidth, _resizeColumn.MaximumWidth);
                InvalidateMeasure();
                InvalidateVisual();
                return;
            }

            if (_headerPressed)
            {
                // Until the pointer travels more than 4 units, the press still counts as a click.
                // A small jitter therefore sorts instead of reordering.
                if (!_isReordering && Math.Abs(p.X - _pressX) > ReorderThreshold)
                {
                    _isReordering = true;             // passé en glisser-déposer de colonne
                }
                if (_isReordering)
                {
                    _reorderInsertion = InsertionIndex(p.X);
                    Cursor = Cursors.SizeAll;
                    InvalidateVisual();
                }
                // While a header press is active, hover and cursor updates for rows are skipped.
                return;
            }

            if (p.Y < HeaderHeight)
            {
                Cursor = ResizeTargetAt(p) != null ? Cursors.SizeWE : Cursors.Arrow;
                ClearHover();
                return;
            }

            if (p.Y < ContentTop)
            {
                // Bande des filtres : zone de saisie, pas de survol de ligne, pas de curseur main.
                Cursor = Cursors.Arrow;
                ClearHover();
                return;
            }

            int row = RowAt(p.Y);
            Cursor = row >= 0 ? Cursors.Hand : Cursors.Arrow;

            if (row != _hoverIndex)
            {
                _hoverIndex = row;
                if (row >= 0)
                {
                    TryTakeKeyboardFocusOnHover();
                }
                UpdateRowTip(row, p);
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Donne à la grille le focus clavier quand la souris passe sur une ligne, pour que
        /// les flèches agissent sans clic préalable. Ignoré quand la fenêtre n'est pas
        /// active (sans voler le clavier à l'utilisateur) ou quand un contrôle texte ou
        /// liste a déjà le focus.
        /// </summary>
        private void TryTakeKeyboardFocusOnHover()
        {
            if (!_owner.FocusOnHover || IsKeyboardFocusWithin)
            {
                return;
            }
            // Focus stays where it is while the user types or picks in another control. Hovering
            // alone must not take the keyboard from it.
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase ||
                Keyboard.FocusedElement is System.Windows.Controls.PasswordBox ||
                Keyboard.FocusedElement is System.Windows.Controls.Primitives.Selector)
            {
                return; // ne pas arracher le focus à un contrôle de saisie ou à un sélecteur en cours d'usage
            }
            // A window that is not active keeps its focus state, so hovering over a background
            // window does not change focus.
            Window window = Window.GetWindow(this);
            if (window == null || !window.IsActive)
            {
                return; // fenêtre hôte non active : ne pas prendre le clavier
            }
            Focus();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            ClearHover();
        }

        private void ClearHover()
        {
            ScheduleClose();  // le retrait de l'infobulle est temporisé pour glisser jusqu'à elle
            if (_hoverIndex != -1)
            {
                _hoverIndex = -1;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point p = e.GetPosition(this);

            if (p.Y < HeaderHeight)
            {
                GridColumn resizable = ResizeTargetAt(p);
                if (resizable != null)
                {
                    _isResizing = true;
                    _resizeColumn = resizable;
                    _resizeStartX = p.X;
                    _resizeStartWidth = resizable.ActualWidth;
                    // Mouse capture keeps move and release events coming when the pointer leaves
                    // the surface during the drag.
                    CaptureMouse();
                    e.Handled = true;
                    return;
                }

                // L'action se décide au relâchement : simple clic pour trier, glissement pour
                // réordonner la colonne.
                GridColumn pressed = ColumnAt(p.X);
                if (pressed != null)
                {
                    _headerPressed = true;
                    _isReordering = false;
                    _pressColumn = pressed;
                    _pressX = p.X;
                    CaptureMouse();
                    e.Handled = true;
                }
                return;
            }

            if (p.Y < ContentTop)
            {
                return; // bande des filtres : les contrôles de saisie gèrent leurs propres actions
            }

            int row = RowAt(p.Y);
            if (row >= 0)
            {
                // The index is not checked against the view here. RowAt bounds it by RowCount,
                // which is assumed to match the view count.
                object record = View[row];
                if (record is GridGroupRow group)
                {
                    _owner.ToggleGroup(group.Key);
                    return;
                }

                // Bascule d'une case à cocher sur son point de clic. Les autres colonnes
                // propagent le clic au propriétaire.
                GridColumn clicked = ColumnAt(p.X);
                // Only editable check box columns toggle on a single click. Other columns fall
                // through to the double-click edit or the owner's click.
                if (clicked is GridCheckBoxColumn checkColumn && checkColumn.IsEditable)
                {
                    checkColumn.Toggle(record);
                    InvalidateVisual();
                    return;
                }

                // Double-clic : édition en ligne de la cellule libre. Les enregistrements de groupe sortent
                // plus haut ; les colonnes en lecture seule gardent le chemin de double-clic du propriétaire.
                if (e.ClickCount == 2 && clicked != null && clicked.CanEdit)
                {
                    Focus();
                    BeginEdit(row, clicked);
                    return;
                }

                Focus();
                InvalidateVisual();
                _owner.HandleRowClick(row, record);
                if (e.ClickCount == 2)
                {
                    _owner.HandleRowDoubleClick(row, record);
                }
            }
        }

        /// <summary>
        /// Bouton droit relâché : menu de l'en-tête sur l'en-tête, menu de ligne sur une ligne,
        /// rien sur la bande des filtres.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            Point p = e.GetPosition(this);
            if (p.Y < HeaderHeight)
            {
                ShowHeaderContextMenu(p);
                return;
            }
            if (p.Y < ContentTop)
            {
                return; // bande des filtres : pas de menu contextuel
            }

            ShowRowContextMenu(p, e);
        }

        /// <summary>
        /// Bâtit et affiche le menu de l'en-tête d'une colonne : tris ascendant et
        /// descendant, groupement, dégroupement, figeage des colonnes jusqu'à celle-ci,
        /// libération du figeage, copie de la colonne et statistiques.
        /// </summary>
        /// <param name="position">Position du menu en coordonnées locales de la surface.</param>
        private void ShowHeaderContextMenu(Point position)
        {
            GridColumn column = ColumnAt(position.X);
            if (column == null)
            {
                return;
            }

            ContextMenu menu = new ContextMenu
            {
                PlacementTarget = this,
                Placement = PlacementMode.MousePoint,
            };

            if (column.AllowSorting)
            {
                menu.Items.Add(MakeMenuItem("Tri ascendant", () => _owner.SortBy(column, descending: false)));
                menu.Items.Add(MakeMenuItem("Tri descendant", () => _owner.SortBy(column, descending: true)));
                menu.Items.Add(new Separator());
            }

            if (!(column is GridTemplateColumn) && !(column is GridCheckBoxColumn) && !string.IsNullOrEmpty(column.MappingName))
            {
                menu.Items.Add(MakeMenuItem($"Grouper par « {column.HeaderText ?? column.MappingName} »",
                    () => _owner.GroupBy(column.MappingName)));
            }
            menu.Items.Add(MakeMenuItem("Dégrouper", () => _owner.ClearGrouping()));
            menu.Items.Add(new Separator());

            int index = _owner.Columns.IndexOf(column);
            // Freezing up to this column sets the count to its position plus one; the index is
            // captured when the menu opens.
            menu.Items.Add(MakeMenuItem("Figer jusqu'à cette colonne", () => _owner.FrozenColumnCount = index + 1));
            menu.Items.Add(MakeMenuItem("Libérer les colonnes", () => _owner.FrozenColumnCount = 0));

            if (!(column is GridTemplateColumn))
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(MakeMenuItem($"Copier la colonne « {GridExporter.Header(column)} »",
                    () => CopyToClipboard(BuildColumnText(column))));
                menu.Items.Add(BuildStatsMenu(column));
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Affiche le menu contextuel d'une ligne : actions de l'hôte, copie de la cellule
        /// cliquée, de la ligne en clair ou avec ses en-têtes, de la colonne de la cellule,
        /// de toute la grille et export CSV, Excel ou PDF. La ligne cliquée devient la ligne
        /// sélectionnée.
        /// </summary>
        /// <param name="position">Position du menu en coordonnées locales de la surface.</param>
        /// <param name="e">Bouton de souris à l'origine du menu.</param>
        private void ShowRowContextMenu(Point position, MouseButtonEventArgs e)
        {
            int row = RowAt(position.Y);
            if (row < 0)
            {
                return;
            }

            IList view = _owner.View;
            if (view == null || row >= view.Count)
            {
                return;
            }
            object record = view[row];
            if (record is GridGroupRow)
            {
                return;
            }

            GridColumn column = ColumnAt(position.X);

            // Travaille sur la ligne cliquée, qu'elle soit ou non sélectionnée.
            Focus();
            _owner.SelectIndex(row);
            InvalidateVisual();

            ContextMenu menu = new ContextMenu
            {
                PlacementTarget = this,
                Placement = PlacementMode.MousePoint,
            };

            // Actions propres à l'hôte (RowMenuProviders), en tête du menu, dans l'ordre d'inscription.
            if (AjouterExtensionsMenu(menu, record) > 0)
            {
                menu.Items.Add(new Separator());
            }

            if (column != null && !(column is GridTemplateColumn))
            {
                string cellText = GridExporter.CellText(column, record, _owner.Culture);
                menu.Items.Add(MakeMenuItem($"Copier « {Ellipsize(cellText, 40)} »",
                    () => CopyToClipboard(cellText)));
            }
            menu.Items.Add(MakeMenuItem("Copier la ligne",
                () => CopyToClipboard(BuildRowText(record))));
            menu.Items.Add(MakeMenuItem("Copier la ligne (avec en-têtes)",
                () => CopyToClipboard(BuildRowWithHeaders(record))));
            if (column != null && !(column is GridTemplateColumn))
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(MakeMenuItem($"Copier la colonne « {GridExporter.Header(column)} »",
                    () => CopyToClipboard(BuildColumnText(column))));
                menu.Items.Add(BuildStatsMenu(column));
            }
            menu.Items.Add(MakeMenuItem("Copier tout (avec en-têtes)",
                () => CopyToClipboard(BuildGridText())));

            menu.Items.Add(new Separator());
            MenuItem exportMenu = new MenuItem { Header = "Exporter" };
            exportMenu.Items.Add(MakeMenuItem("CSV", () => _owner.TriggerExport("csv")));
            exportMenu.Items.Add(MakeMenuItem("Excel (.xlsx)", () => _owner.TriggerExport("xlsx")));
            exportMenu.Items.Add(MakeMenuItem("PDF", () => _owner.TriggerExport("pdf")));
            menu.Items.Add(exportMenu);

            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Ajoute en tête du menu les éléments des fournisseurs inscrits pour cet enregistrement. Chaque
        /// fournisseur reçoit l'enregistrement et peut renvoyer des <see cref="MenuItem"/> ou des
        /// <see cref="Separator"/>. Une exception d'un fournisseur est avalée, pour qu'une extension défaillante
        /// ne bloque pas les actions standard.
        /// </summary>
        private int AjouterExtensionsMenu(ContextMenu menu, object record)
        {
            int ajoutes = 0;
            // Providers are read from the shared static list on each open, in registration order.
            // Only MenuItem and Separator objects are kept.
            foreach (Func<SpDataGrid, object, IEnumerable<object>> fournisseur in SpDataGrid.RowMenuProviders)
            {
                try
                {
                    IEnumerable<object> elements = fournisseur(_owner, record);
                    if (elements == null)
                    {
                        continue;
                    }
                    foreach (object element in elements)
                    {
                        if (element is MenuItem || element is Separator)
                        {
                            menu.Items.Add(element);
                            ajoutes++;
                        }
                    }
                }
                catch
                {
                }
            }
            return ajoutes;
        }

        private static MenuItem MakeMenuItem(string header, Action action)
        {
            MenuItem item = new MenuItem { Header = header };
            item.Click += (_, __) => action();
            return item;
        }

        /// <summary>
        /// Construit le sous-menu « Statistiques de la colonne » : somme, moyenne, minimum,
        /// maximum et nombre de valeurs numériques, chacun copiable, plus la copie de toutes
        /// les statistiques. Sans valeur numérique, un élément grisé le signale. Le nombre de
        /// lignes est toujours proposé.
        /// </summary>
        private MenuItem BuildStatsMenu(GridColumn column)
        {
            SpDataGrid.ColumnStats stats = _owner.ComputeColumnStats(column);
            CultureInfo culture = _owner.Culture;
            MenuItem menu = new MenuItem { Header = "Statistiques de la colonne" };

            if (stats.NumericCount > 0)
            {
                menu.Items.Add(MakeMenuItem("Somme : " + stats.Sum, () => CopyToClipboard(stats.Sum)));
                menu.Items.Add(MakeMenuItem("Moyenne : " + stats.Average, () => CopyToClipboard(stats.Average)));
                menu.Items.Add(MakeMenuItem("Min : " + stats.Min, () => CopyToClipboard(stats.Min)));
                menu.Items.Add(MakeMenuItem("Max : " + stats.Max, () => CopyToClipboard(stats.Max)));
                menu.Items.Add(new Separator());

                string numeric = stats.NumericCount.ToString(culture);
                menu.Items.Add(MakeMenuItem("Nombre de valeurs : " + numeric, () => CopyToClipboard(numeric)));
                menu.Items.Add(new Separator());
                menu.Items.Add(MakeMenuItem("Copier les statistiques",
                    () => CopyToClipboard(BuildStatsText(column, stats))));
            }
            else
            {
                menu.Items.Add(new MenuItem { Header = "Aucune valeur numérique", IsEnabled = false });
            }

            string rows = stats.RowCount.ToString(culture);
            menu.Items.Add(MakeMenuItem("Nombre de lignes : " + rows, () => CopyToClipboard(rows)));
            return menu;
        }

        /// <summary>
        /// Texte copié par « Copier les statistiques » : titre de la colonne puis une
        /// statistique par ligne.
        /// </summary>
        private string BuildStatsText(GridColumn column, SpDataGrid.ColumnStats stats)
        {
            CultureInfo culture = _owner.Culture;
            var sb = new System.Text.StringBuilder();
            sb.Append(GridExporter.Header(column)).Append("\r\n");
            sb.Append("Somme : ").Append(stats.Sum).Append("\r\n");
            sb.Append("Moyenne : ").Append(stats.Average).Append("\r\n");
            sb.Append("Min : ").Append(stats.Min).Append("\r\n");
            sb.Append("Max : ").Append(stats.Max).Append("\r\n");
            sb.Append("Nombre de valeurs : ").Append(stats.NumericCount.ToString(culture)).Append("\r\n");
            sb.Append("Nombre de lignes : ").Append(stats.RowCount.ToString(culture));
            return sb.ToString();
        }

        private static string Ellipsize(string text, int max)
        {
            // Line breaks become spaces so a menu header stays on one line. With max 40, a longer
            // text keeps its first 39 characters plus the ellipsis.
            text = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return text.Length <= max ? text : text.Substring(0, max - 1) + "…";
        }

        /// <summary>
        /// Texte de la ligne cliquée en clair, valeurs séparées par une tabulation et sans en-
        /// têtes, ordre des colonnes exportées.
        /// </summary>
        private string BuildRowText(object record)
        {
            var columns = _owner.GetExportColumns();
            CultureInfo culture = _owner.Culture;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < columns.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append('\t');
                }
                sb.Append(GridExporter.CellText(columns[i], record, culture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Texte de la ligne cliquée : une ligne « En-tête : valeur » par colonne.
        /// </summary>
        private string BuildRowWithHeaders(object record)
        {
            var columns = _owner.GetExportColumns();
            CultureInfo culture = _owner.Culture;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < columns.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append("\r\n");
                }
                sb.Append(GridExporter.Header(columns[i])).Append(" : ")
                  .Append(GridExporter.CellText(columns[i], record, culture));
            }
            return sb.ToString();
        }

        private string BuildColumnText(GridColumn column)
        {
            IList rows = _owner.ExportRows;
            CultureInfo culture = _owner.Culture;
            var sb = new System.Text.StringBuilder();
            if (rows != null)
            {
                bool first = true;
                foreach (object row in rows)
                {
                    if (!first)
                    {
                        sb.Append("\r\n");
                    }
                    first = false;
                    sb.Append(GridExporter.CellText(column, row, culture));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Texte de toute la grille, une ligne d'en-têtes puis une ligne par enregistrement
        /// exporté, valeurs séparées par tabulations.
        /// </summary>
        private string BuildGridText()
        {
            var columns = _owner.GetExportColumns();
            IList rows = _owner.ExportRows;
            CultureInfo culture = _owner.Culture;
            var sb = new System.Text.StringBuilder();

            for (int c = 0; c < columns.Count; c++)
            {
                if (c > 0)
                {
                    sb.Append('\t');
                }
                sb.Append(GridExporter.Header(columns[c]));
            }

            if (rows != null)
            {
                foreach (object record in rows)
                {
                    sb.Append("\r\n");
                    for (int c = 0; c < columns.Count; c++)
                    {
                        if (c > 0)
                        {
                            sb.Append('\t');
                        }
                        sb.Append(GridExporter.CellText(columns[c], record, culture));
                    }
                }
            }
            return sb.ToString();
        }

        private static void CopyToClipboard(string text)
        {
            try
            {
                // The clipboard can be held by another process and the call may throw. A failed
                // copy does nothing.
                System.Windows.Clipboard.SetText(text ?? string.Empty);
            }
            catch
            {
                // Le presse-papiers peut rester indisponible ; on ignore plutôt que planter.
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_isResizing)
            {
                _isResizing = false;
                _resizeColumn = null;
                ReleaseMouseCapture();
                e.Handled = true;
            }
            else if (_headerPressed)
            {
                ReleaseMouseCapture();
                if (_isReordering)
                {
                    PerformReorder(_reorderInsertion);
                }
                else
                {
                    // A press that never passed the threshold is treated as a header click. A drag
                    // is handled by the reorder.
                    _owner.HandleHeaderClick(_pressColumn);
                }
                // The press state is cleared after the action, because PerformReorder and the
                // invalidation read _pressColumn.
                _headerPressed = false;
                _isReordering = false;
                _pressColumn = null;
                e.Handled = true;
                InvalidateVisual();
            }

            // The base handler runs last, after the resize or header state is already cleared.
            base.OnMouseLeftButtonUp(e);
        }

        /// <summary>
        /// Déplace la colonne saisie vers la position d'insertion calculée pendant le glisser-déposer.
        /// L'indice d'insertion est exprimé dans <see cref="SpDataGrid.Columns"/> avant retrait.
        /// </summary>
        private void PerformReorder(int insertion)
        {
            var columns = _owner.Columns;
            int from = columns.IndexOf(_pressColumn);
            if (from < 0)
            {
                return;
            }

            // The insertion index counts positions before the dragged column is removed. When
            // inserting to the right, removing the column shifts every later index down by one.
            // For example, from = 1 with insertion 4 gives to = 3. Dropping on either edge of the
            // column's own slot yields to == from, so nothing moves.
            int to = insertion > from ? insertion - 1 : insertion;
            to = (int)Clamp(to, 0, columns.Count - 1);
            if (to != from)
            {
                columns.Move(from, to);
            }
        }

        /// <summary>
        /// Indice d'insertion selon la démarcation rencontrée pendant le glisser-déposer : le
        /// nombre de colonnes dont le point médian est du côté gauche de <paramref name="x"/>
        /// (coordonnées du panneau). Vaut 0 avant la première colonne et
        /// <c>Columns.Count</c> après la dernière.
        /// </summary>
        private int InsertionIndex(double x)
        {
            var columns = _owner.Columns;
            int frozen = FrozenCount;
            double hOffset = _horizontalOffset;
            int index = 0;
            for (int i = 0; i < columns.Count; i++)
            {
                GridColumn column = columns[i];
                double left = i < frozen ? column.Offset : column.Offset - hOffset;
                double mid = left + column.ActualWidth / 2;
                // Written as !(mid < x) rather than mid >= x so that a NaN midpoint also stops the
                // count.
                if (!(mid < x))
                {
                    break;
                }
                index++;
            }
            return index;
        }

        /// <summary>
        /// Coordonnée x, en coordonnées du panneau, de la démarcation correspondant à un
        /// indice d'insertion : bord gauche de la colonne à cet indice, ou bord droit de la
        /// dernière si l'indice vaut le nombre de colonnes ; le défilement horizontal ne
        /// s'applique qu'aux colonnes non figées.
        /// </summary>
        private double InsertionBoundaryX(int insertion, double totalWidth)
        {
            var columns = _owner.Columns;
            int frozen = FrozenCount;
            double hOffset = _horizontalOffset;
            // Insertion 0 maps to x = 0. An index at or past the count maps to the last column's
            // right edge.
            if (insertion <= 0)
            {
                return 0;
            }
            if (insertion >= columns.Count)
            {
                int last = columns.Count - 1;
                GridColumn lastColumn = columns[last];
                return (last < frozen ? lastColumn.Offset : lastColumn.Offset - hOffset) + lastColumn.ActualWidth;
            }

            GridColumn left = columns[insertion];
            return insertion < frozen ? left.Offset : left.Offset - hOffset;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (RowCount == 0)
            {
                return;
            }

            int current = _owner.SelectedIndex;

            // Raccourcis étendus de l'hôte (RowKeyHandlers) : appliqués d'abord à l'enregistrement
            // sélectionné. Un gestionnaire qui renvoie vrai consomme la touche.
            if (!e.Handled && SpDataGrid.RowKeyHandlers.Count > 0 &&
                current >= 0 && current < RowCount && !(View[current] is GridGroupRow))
            {
                object record = View[current];
                foreach (Func<SpDataGrid, object, KeyEventArgs, bool> handler in SpDataGrid.RowKeyHandlers)
                {
                    try
                    {
                        if (handler(_owner, record, e))
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            switch (e.Key)
            {
                case Key.Down:
                    MoveSelection(current, 1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveSelection(current, -1);
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    MoveSelection(current, Math.Max(1, VisibleRows()));
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    MoveSelection(current, -Math.Max(1, VisibleRows()));
                    e.Handled = true;
                    break;
                case Key.Home:
                    SelectAndShow(0);
                    e.Handled = true;
                    break;
                case Key.End:
                    SelectAndShow(RowCount - 1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    if (current >= 0 && current < RowCount)
                    {
                        if (View[current] is GridGroupRow group)
                        {
                            _owner.ToggleGroup(group.Key);
                        }
                        else
                        {
                            HideRowTip();
                            _owner.HandleRowClick(current, View[current]);
                        }
                    }
                    e.Handled = true;
                    break;
                // Échappement masque l'infobulle de ligne ouverte.
                case Key.Escape:
                    if (_rowTip.IsOpen)
                    {
                        HideRowTip();
                        e.Handled = true;
                    }
                    break;

            }
        }

        /// <summary>
        /// Crayon 2 px de l'anneau de ligne focalisée, mis en cache. Repli bleu si la
        /// ressource Info.Solid fait défaut.
        /// </summary>
        private Pen FocusPen()
        {
            if (_focusPen != null)
            {
                return _focusPen;
            }
            // The pen is built once. A missing resource falls back to a fixed brush, so the ring
            // is always drawn.
            Brush info = TryFindResource("Info.Solid") as Brush
                ?? new SolidColorBrush(Color.FromRgb(0x27, 0x6E, 0xF1));
            _focusPen = new Pen(info, 2);
            _focusPen.Freeze();
            return _focusPen;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            InvalidateVisual();   // fait apparaître ou disparaître l'anneau de ligne focalisée
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            InvalidateVisual();
            // Masque l'infobulle sauf si la souris est sur la grille ou sur l'infobulle,
            // pour pouvoir interagir avec.
            if (!IsMouseOver && !_rowTipPresenter.IsMouseOver)
            {
                HideRowTip();
            }
        }

        private int VisibleRows()
        {
            // Truncation counts only whole rows. A 190-unit viewport with 20-unit rows gives 9.
            // PageUp and PageDown use at least 1 so they always move.
            return (int)(_viewport.Height / RowHeight);
        }

        private void MoveSelection(int current, int delta)
        {
            // With no selection, a downward move starts at the first row and an upward move starts
            // at the last.
            int target = current < 0
                ? (delta > 0 ? 0 : RowCount - 1)
                : current + delta;
            SelectAndShow(target);
        }

        private void SelectAndShow(int index)
        {
            // The clamp keeps Home, End and page moves inside the rows. OnKeyDown returns early
            // when there are no rows, so RowCount − 1 is never negative here.
            index = (int)Clamp(index, 0, RowCount - 1);
            _owner.SelectIndex(index);
            EnsureVisible(index);
            InvalidateVisual();
            // Montre l'infobulle de la ligne sélectionnée ; la masque pour les lignes de groupe
            // ou sans infobulle.
            ShowRowTipForKeyboard(index);
        }

        private void EnsureVisible(int index)
        {
            double rowTop = index * RowHeight;
            double rowBottom = rowTop + RowHeight;
            // This scrolls only as far as needed. With row height 20, viewport 100 and offset 0,
            // selecting row 6 (bottom 140) sets the offset to 40.
            if (rowTop < _verticalOffset)
            {
                SetVerticalOffset(rowTop);
            }
            else if (rowBottom > _verticalOffset + _viewport.Height)
            {
                SetVerticalOffset(rowBottom - _viewport.Height);
            }
        }

        private int RowAt(double y)
        {
            // Points on the header, filter band or footer map to no row, even where a row is drawn
            // partly beneath them.
            if (y < ContentTop || y >= (ActualHeight - FooterBandHeight))
            {
                return -1;
            }

            // Converts a local y to a view index. With ContentTop 30, offset 45 and row height 20,
            // y = 50 gives (50 − 30 + 45) / 20 = 3.
            int index = (int)((y - ContentTop + _verticalOffset) / RowHeight);
            if (index < 0 || index >= RowCount)
            {
                return -1;
            }
            return index;
        }

        private GridColumn ColumnAt(double x)
        {
            var columns = _owner.Columns;
            int frozen = FrozenCount;
            double frozenWidth = FrozenWidth;

            // Une colonne figée est atteinte sans tenir compte du défilement horizontal.
            if (x < frozenWidth)
            {
                for (int i = 0; i < frozen; i++)
                {
                    GridColumn column = columns[i];
                    if (x >= column.Offset && x < column.Offset + column.ActualWidth)
                    {
                        return column;
                    }
                }
                return null;
            }

            double stripX = x + _horizontalOffset;
            for (int i = frozen; i < columns.Count; i++)
            {
                GridColumn column = columns[i];
                if (stripX >= column.Offset && stripX < column.Offset + column.ActualWidth)
                {
                    return column;
                }
            }
            return null;
        }

        /// <summary>
        /// Retourne la colonne dont le bord droit se trouve sous <paramref name="position"/>
        /// dans l'en-tête, ou <c>null</c> si aucune poignée n'est proche. Les colonnes figées gardent
        /// des offsets d'interface ; leurs poignées sont calculées directement dans cet espace.
        /// </summary>
        private GridColumn ResizeTargetAt(Point position)
        {
            if (position.Y >= HeaderHeight)
            {
                return null;
            }

            var columns = _owner.Columns;
            int frozen = FrozenCount;
            double frozenWidth = FrozenWidth;
            double hOffset = _horizontalOffset;

            // Poignées des colonnes figées : leurs offsets sont déjà en coordonnées d'affichage.
            for (int i = 0; i < frozen; i++)
            {
                GridColumn column = columns[i];
                double gripX = column.Offset + column.ActualWidth;
                // The grip is a 10-unit band, 5 units on each side of the column's right edge.
                // Frozen columns are checked first, so they win where two edges are close.
                if (Math.Abs(position.X - gripX) <= ResizeGrip)
                {
                    return column;
                }
            }

            // Poignées des colonnes centrales sur leurs bords actuels tenant compte du défilement.
            // Ne teste que dans la bande non figée.
            if (position.X >= frozenWidth)
            {
                for (int i = frozen; i < columns.Count; i++)
                {
                    GridColumn column = columns[i];
                    double gripX = column.Offset + column.ActualWidth - hOffset;
                    if (Math.Abs(position.X - gripX) <= ResizeGrip)
                    {
                        return column;
                    }
                }
            }
            return null;
        }

        // ====== implémentation de IScrollInfo ================================================

        public bool CanVerticallyScroll { get; set; } = true;

        public ScrollViewer ScrollOwner { get; set; }

        public bool CanHorizontallyScroll { get; set; }

        public double ExtentWidth => _extent.Width;

        public double ExtentHeight => _extent.Height;

        public double ViewportWidth => _viewport.Width;

        public double ViewportHeight => _viewport.Height;

        public double HorizontalOffset => _horizontalOffset;

        public double VerticalOffset => _verticalOffset;

        private double MaxVerticalOffset => Math.Max(0, _extent.Height - _viewport.Height);

        public void SetVerticalOffset(double offset)
        {
            double clamped = Clamp(offset, 0, MaxVerticalOffset);
            // Returning early when the clamped value is unchanged avoids committing the edit and
            // hiding the tip on scroll requests at the ends of the range.
            if (clamped == _verticalOffset)
            {
                return;
            }
            // L'édition en ligne est arrimée à une ligne visible : elle se valide avant que la ligne
            // ne défile, sans quoi la zone de saisie recouvrirait un autre enregistrement.
            if (_editRow >= 0)
            {
                CommitEdit();
            }
            // The tip is anchored to a row position captured earlier. After a scroll that position
            // would point at a different record.
            HideRowTip();  // une infobulle ne suit pas la ligne qui défile sous le curseur
            _verticalOffset = clamped;
            ScrollOwner?.InvalidateScrollInfo();
            InvalidateArrange();
            InvalidateVisual();
        }

        public void SetHorizontalOffset(double offset)
        {
            double max = Math.Max(0, _extent.Width - _viewport.Width);
            double clamped = Clamp(offset, 0, max);
            if (clamped == _horizontalOffset)
            {
                return;
            }
            if (_editRow >= 0)
            {
                CommitEdit();  // la zone de saisie est arrimée à une position à l'écran
            }
            _horizontalOffset = clamped;
            ScrollOwner?.InvalidateScrollInfo();
            InvalidateArrange();
            InvalidateVisual();
        }

        public void LineUp() => SetVerticalOffset(_verticalOffset - RowHeight);

        public void LineDown() => SetVerticalOffset(_verticalOffset + RowHeight);

        public void PageUp() => SetVerticalOffset(_verticalOffset - _viewport.Height);

        public void PageDown() => SetVerticalOffset(_verticalOffset + _viewport.Height);

        // Trois lignes par cran de molette.
        public void MouseWheelUp() => SetVerticalOffset(_verticalOffset - 3 * RowHeight);

        public void MouseWheelDown() => SetVerticalOffset(_verticalOffset + 3 * RowHeight);

        public void LineLeft() => SetHorizontalOffset(_horizontalOffset - 24);

        public void LineRight() => SetHorizontalOffset(_horizontalOffset + 24);

        public void PageLeft() => SetHorizontalOffset(_horizontalOffset - _viewport.Width);

        public void PageRight() => SetHorizontalOffset(_horizontalOffset + _viewport.Width);

        public void MouseWheelLeft() => SetHorizontalOffset(_horizontalOffset - 48);

        public void MouseWheelRight() => SetHorizontalOffset(_horizontalOffset + 48);

        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            // Aucun défilement automatique des éléments imbriqués ; retourne un rectangle vide pour
            // que le ScrollViewer ne s'occupe pas du panneau.
            return Rect.Empty;
        }

        // ----- géométrie propre aux tests et à l'interface utilisateur publique ---------------

        /// <summary>
        /// Indique si la ligne donnée intersecte le viewport actuel ; les tests distinguent ainsi les
        /// cellules de gabarit actives des cellules recyclées en dehors du viewport.
        /// </summary>
        internal bool IsRowVisible(int viewIndex)
        {
            if (viewIndex < 0)
            {
                return false;
            }
            double y = (viewIndex * RowHeight) - _verticalOffset;
            // Visibility is tested in the scrolling band's coordinates, without ContentTop. A row
            // counts if any part of it lies between 0 and the viewport height.
            return y + RowHeight > 0 && y < _viewport.Height;
        }

        /// <summary>
        /// Calcule le rectangle écran d'une ligne, pour une superposition de repère.
        /// Renvoie faux si le visuel n'est pas relié à une source de présentation ou si la
        /// projection échoue.
        /// </summary>
        internal bool TryGetRowScreenRect(int viewIndex, out Rect screenRect)
        {
            screenRect = Rect.Empty;
            if (viewIndex < 0 || PresentationSource.FromVisual(this) == null)
            {
                return false;
            }

            double top = ContentTop;
            double x = top + ((viewIndex * RowHeight) - _verticalOffset);
            double w = Math.Min(TotalColumnsWidth, ActualWidth);
            return TryProjectToScreen(0, x, w, RowHeight, out screenRect);
        }

        internal bool TryGetCellScreenRect(int viewIndex, GridColumn column, out Rect screenRect)
        {
            screenRect = Rect.Empty;
            if (column == null || viewIndex < 0 || PresentationSource.FromVisual(this) == null)
            {
                return false;
            }
            int cIdx = _owner.Columns.IndexOf(column);
            bool frozen = cIdx >= 0 && cIdx < _owner.FrozenColumnCount;
            double x = frozen ? column.Offset : column.Offset - _horizontalOffset;
            double top = ContentTop;
            double y = top + ((viewIndex * RowHeight) - _verticalOffset);
            return TryProjectToScreen(x, y, column.ActualWidth, RowHeight, out screenRect);
        }

        private bool TryProjectToScreen(double x, double y, double w, double h, out Rect screenRect)
        {
            screenRect = Rect.Empty;
            try
            {
                // PointToScreen throws when the visual is not connected to a presentation source.
                // In that case this returns false.
                Point tl = PointToScreen(new Point(x, y));
                Point br = PointToScreen(new Point(x + w, y + h));
                screenRect = new Rect(tl, br);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ====== utilitaires =================================================================

        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            // If min exceeds max, value < min is checked first, so min wins.
            return value > max ? max : value;
        }
    }
}
