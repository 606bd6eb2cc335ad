/*
 * Opens each page of a PDF sheet by drawing a filled header band, which is taller on the first
 * page and also carries the subtitle, officine name and date there, then sets the write position
 * below that band.
 */
using System.Globalization;

namespace DalvoNo.Modules.Taches.Reglementation.Documents;

public static partial class FichePdf
{
    private sealed partial class Mise
    {
        /// <summary>Ouvre une page : le bandeau complet (titre, sous-titre, officine, date) sur la
        /// première, un rappel du titre sur les suivantes.</summary>
        private void NouvellePage(bool premiere)
        {
            Pdf.NewPage();
            var hauteur = premiere ? Bandeau : BandeauSuite;
            Pdf.FillRect(Marge, Marge, Utile, hauteur, Vert);
            Pdf.Text(_doc.Titre, Marge + 10, Utile - 20, Marge + (premiere ? 22 : 17), premiere ? 14 : 10, true, Blanc);
            if (premiere)
            {
                Pdf.Text(_doc.SousTitre ?? "", Marge + 10, Utile / 2, Marge + 44, 9, false, BlancDoux);
                Pdf.Text((_officine ?? "") + " · " + _le.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("fr-FR")),
                    Marge + Utile / 2, Utile / 2 - 10, Marge + 44, 8, false, BlancDoux, DalvoNo.Core.UI.Grid.PdfAlign.Right);
            }
            // Later drawing starts from _y, so content begins 14 units under the band, whichever
            // height was drawn.
            _y = Marge + hauteur + 14;
        }
    }
}
