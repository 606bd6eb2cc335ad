/*
 * Loads the image bytes into a frozen bitmap, sizes an InkCanvas to the bitmap's pixel dimensions
 * and paints the bitmap as the canvas background, then lets the user draw over it with palette
 * colors, a highlighter, a stroke eraser, undo and clear. On save, the canvas is rendered to a 96
 * DPI bitmap, so the background and strokes become one image, and that image is PNG-encoded into
 * Result before the dialog closes with true. If rendering or encoding fails, the dialog closes
 * with false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalvoNo.Modules.Core.Behaviors;
using Unity;

namespace DalvoNo.Modules.Support;

/// <summary>
/// Dessin libre sur une image — mêmes outils que l'éditeur de facture. Le fond
/// est l'image reçue ; ce qui est dessiné y est rendu à la sauvegarde.
/// </summary>
public partial class AnnotateImageWindow : Window
{
    /// <summary>
    /// Each color becomes one swatch button, in this order; the button's Tag carries the color so
    /// the shared click lambda can read it back.
    /// </summary>
    static readonly Color[] Palette =
    [
        Colors.Red, Colors.OrangeRed, Color.FromRgb(255, 193, 7),
        Colors.LimeGreen, Colors.DodgerBlue, Colors.Black, Colors.White
    ];

    /// <summary>Image produite à la sauvegarde (PNG).</summary>
    public byte[]? Result { get; private set; }

    public AnnotateImageWindow(byte[] imageBytes)
    {
        InitializeComponent();
        try
        {
            // A failure to attach UI scaling is swallowed so the window still opens.
            UiScale.AttachConsumer(this);
        }
        catch
        {
        }

        var bmp = new BitmapImage();
        using (var ms = new MemoryStream(imageBytes ?? Array.Empty<byte>()))
        {
            bmp.BeginInit();
            // OnLoad decodes all pixels during EndInit, so the stream can be disposed when the
            // using block ends; Freeze then makes the bitmap immutable.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
        }

        // The canvas is sized in pixels, and Save_Click renders at 96 DPI, so a 1200×800 source
        // gives a 1200×800 PNG.
        Ink.Width = bmp.PixelWidth;
        Ink.Height = bmp.PixelHeight;
        Ink.Background = new ImageBrush(bmp) { Stretch = Stretch.Fill };
        Ink.EditingMode = InkCanvasEditingMode.Ink;
        Ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Colors.Red,
            Width = 4,
            Height = 4,
            FitToCurve = true
        };

        foreach (var c in Palette)
        {
            var sw = new Button
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(2, 0, 2, 0),
                Background = new SolidColorBrush(c),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = c
            };
            sw.Click += (s, _) => SetColor((Color)((Button)s).Tag);
            ColorBar.Children.Add(sw);
        }
    }

    void SetColor(Color c)
    {
        // Picking a color also leaves eraser mode and goes back to drawing.
        EraserBtn.IsChecked = false;
        Ink.EditingMode = InkCanvasEditingMode.Ink;
        // The attributes are cloned and reassigned, so highlighter state and width carry over and
        // only the color changes.
        var da = Ink.DefaultDrawingAttributes.Clone();
        da.Color = c;
        Ink.DefaultDrawingAttributes = da;
    }

    void Highlighter_Click(object sender, RoutedEventArgs e)
    {
        EraserBtn.IsChecked = false;
        Ink.EditingMode = InkCanvasEditingMode.Ink;
        var da = Ink.DefaultDrawingAttributes.Clone();
        var hl = HighlighterBtn.IsChecked == true;
        da.IsHighlighter = hl;
        // A highlighter stroke is 20 units wide; turning it off restores the 4-unit pen.
        da.Width = da.Height = hl ? 20 : 4;
        Ink.DefaultDrawingAttributes = da;
    }

    void Eraser_Click(object sender, RoutedEventArgs e)
    {
        Ink.EditingMode = EraserBtn.IsChecked == true
            ? InkCanvasEditingMode.EraseByStroke
            : InkCanvasEditingMode.Ink;
    }

    void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (Ink.Strokes.Count > 0)
        {
            // Removes the most recently added stroke, so repeated clicks undo one stroke at a
            // time; on an empty canvas nothing happens.
            Ink.Strokes.RemoveAt(Ink.Strokes.Count - 1);
        }
    }

    void Clear_Click(object sender, RoutedEventArgs e) => Ink.Strokes.Clear();
    void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Rendering the InkCanvas itself flattens the background image and all strokes into a
            // single bitmap.
            var rtb = new RenderTargetBitmap((int)Ink.Width, (int)Ink.Height, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(Ink);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(rtb));
            using var ms = new MemoryStream();
            png.Save(ms);
            Result = ms.ToArray();
            DialogResult = true;
        }
        catch
        {
            DialogResult = false;
        }
    }
}
