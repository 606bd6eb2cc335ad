/*
 * Builds the HTML body of a Telegram message for one unimported CHIFA invoice. It starts with a
 * header and a late warning if the invoice is flagged late, then gives its number, date,
 * beneficiary, products, cash share and any pending instance. When the bilan counts more than one
 * invoice, it ends with the overall count and total cash share.
 */
using System.Text;

namespace DalvoNo.Modules.CHIFA.Importation.NonImportees;

/// <summary>
/// Texte HTML envoyé au groupe Telegram quand une ordonnance CHIFA signée n'est pas encore
/// importée : la facture concernée d'abord, puis le total de celles qui attendent.
/// </summary>
public static class FacturesNonImporteesTelegramMessage
{
    public static string ComposerHtml(FactureNonImportee f, BilanNonImportees bilan)
    {
        var sb = new StringBuilder();

        sb.Append("🧾 <b>Ordonnance non importée</b>\n\n");
        sb.Append("Signée dans CHIFA, <b>aucune vente DalvoNo ne la porte</b>.\n");

        if (f.EstEnRetard)
            sb.Append("⏰ <i>En retard : le stock et la caisse ont déjà dérivé.</i>\n");

        sb.Append('\n');

        // Every variable text goes through H, so a name containing &, < or > cannot break the
        // markup.
        sb.Append($"N° <b>{H(f.NumFact)}</b> du {H(f.DateLibelle)} ({H(f.AgeLibelle)})\n");
        sb.Append($"👤 {H(f.BeneficiaireAffiche)}\n");
        sb.Append($"💊 {H(f.ProduitsLibelle)}\n");
        sb.Append($"💰 Part caisse <b>{H(f.PartCaisseLibelle)}</b>");
        // The insured share is added only when positive, so a zero amount is left out.
        if (f.Facture.MontAs > 0)
            sb.Append($" — part assuré {H(f.PartAssureLibelle)}");
        sb.Append('\n');

        if (f.InstanceEnAttente)
            sb.Append("\n🔗 Le bénéficiaire a une <b>instance en attente</b> : à importer dessus.\n");

        if (bilan.Nombre > 1)
        {
            sb.Append($"\n📋 <b>{bilan.Nombre}</b> ordonnances attendent en tout");
            if (bilan.NombreEnRetard > 0)
                sb.Append($", dont {bilan.NombreEnRetard} en retard");
            sb.Append($" — {H(Da(bilan.TotalPartCaisse))} de part caisse.\n");
        }

        return sb.ToString();
    }

    private static string Da(decimal montant) => FacturesNonImportees.Da(montant);

    /// <summary>
    /// &amp; is replaced first so that the &amp; in &amp;lt; and &amp;gt; is not escaped a second
    /// time; null or empty gives an empty string.
    /// </summary>
    private static string H(string? texte)
        => string.IsNullOrEmpty(texte)
            ? string.Empty
            : texte.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
