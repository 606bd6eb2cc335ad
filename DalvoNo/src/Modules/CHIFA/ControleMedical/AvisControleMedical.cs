using System.Globalization;
using System.Text;
using DalvoNo.Modules.CHIFA.Exploration;
namespace DalvoNo.Modules.CHIFA.ControleMedical;
/// <summary>
/// Réponse du contrôle médical (XRESULT.DECISION) telle que CHIFA la donne, prête à l'affichage et au
/// Telegram.
/// </summary>
/// <param name="Lignes">Médicaments de la facture avec, pour chacun, le détail demande/accord/rejet.</param>
/// <param name="Telephone">Téléphone tel que CHIFA le renvoie.</param>
/// <param name="TelephoneDe">Provenance du numéro de téléphone.</param>
public sealed record AvisControleMedical(
	string NumFact,
	DateTime? DateFact,
	DateOnly? DateCm,
	int Decision,
	string RefCm,
	string NumAssure,
	string RangAd,
	string Beneficiaire,
	string Objet,
	decimal? MontantFacture,
	decimal? PartCnas,
	IReadOnlyList<LigneAvisControleMedical> Lignes,
	string? Telephone = null,
	string? TelephoneDe = null);
/// <summary>
/// Un changement de décision CNAS sur une facture déjà connue. Sert à n'avertir par Telegram que sur un
/// véritable <b>nouvel</b> avis, jamais sur l'état courant.
/// </summary>
public readonly record struct ChangementAvis(string NumFact, int Decision, int? Precedente);
/// <summary>
/// Compare les décisions de contrôle médical déjà connues à celles que CHIFA renvoie aujourd'hui, pour ne
/// lister que les factures dont la décision a évolué — typiquement « en attente » qui devient un accord,
/// un rejet ou une convocation du médecin-conseil.
/// </summary>
/// <remarks>
/// Fonction pure, sans base de données, pour être testée telle quelle.
///
/// Premier passage (amorçage) : aucun changement n'est signalé, toutes les décisions actuelles sont
/// seulement à marquer.
/// </remarks>
public static class DetectionAvisControleMedical
{
	/// <summary>
	/// <paramref name="connus"/> : décision déjà reflétée pour chaque facture.
	/// <paramref name="actuels"/> : décision telle que CHIFA l'annonce maintenant (<c>0</c> = non auditée).
	/// Les factures encore « non auditées » (<c>0</c>) ne ressortent jamais : les marquer la première fois
	/// ne ferait qu'enregistrer qu'elles sont en attente, pas qu'un avis est arrivé.
	/// </summary>
	public static (List<ChangementAvis> Changements, Dictionary<string, int> AMarquer) Detecter(
		IReadOnlyDictionary<string, int> connus,
		IEnumerable<(string NumFact, int Decision)> actuels,
		bool amorcage)
	{
		var changements = new List<ChangementAvis>();
		var aMarquer = new Dictionary<string, int>(StringComparer.Ordinal);

		// If the same invoice number appears twice, the later decision overwrites the mark, but
		// each occurrence can still add a change.
		foreach (var (numFacture, decision) in actuels)
		{
			// Keys are trimmed and compared ordinally, so " F12 " and "F12" count as one invoice;
			// a null or blank number is skipped entirely.
			var clef = numFacture?.Trim();
			if (string.IsNullOrEmpty(clef)) continue;

			// Every non-empty invoice is marked, including those still at 0 and those seen during
			// seeding, so the next pass compares against today's decision.
			aMarquer[clef] = decision;
			// Seeding and undecided invoices stop here: on the first pass nothing is reported, and
			// a 0 only means "still pending", never a new review decision.
			if (amorcage || decision == 0) continue;

			// An invoice never seen before but already decided is reported with no previous
			// decision.
			if (!connus.TryGetValue(clef, out var precedente))
				changements.Add(new ChangementAvis(clef, decision, null));
			else if (precedente != decision)
				changements.Add(new ChangementAvis(clef, decision, precedente == 0 ? null : precedente));
		}

		return (changements, aMarquer);
	}
}
/// <summary>
/// Message Telegram décrivant la réponse du médecin-conseil sur une ordonnance, en français.
/// </summary>
/// <remarks>
/// Statique et sans accès réseau ni base : il se teste en passant un <see cref="AvisControleMedical"/>
/// à la place de la réponse SOAP, et la forme du message peut évoluer sans retoucher le service de transport.
/// Le ParseMode attendu par le bot est HTML (les données utilisateur sont échappées via <see cref="H"/>).
/// </remarks>
public static class AvisControleMedicalTelegramMessage
{
	/// <summary>
	/// Only the first 25 medicine lines are written; the rest are summed up in one "… et N
	/// autre(s)." line, so the message length stays bounded whatever the invoice size.
	/// </summary>
	private const int MaxLignes = 25;

	/// <summary>Libellé de la décision (XRESULT.DECISION), pour l'en-tête du message comme pour l'écran.</summary>
	public static string Libelle(int decision) => decision switch
	{
		1 => "✅ Accord",
		2 => "⚠️ Accord partiel",
		3 => "⛔ Rejet",
		4 => "📋 Convocation de l'assuré",
		0 => "⏳ En attente",
		_ => $"Décision CNAS (code {decision})"
	};

	/// <summary>
	/// Composition HTML de la notification. <paramref name="decisionPrecedente"/> (nul = pas un
	/// changement d'avis renseigné) sert de badge « 🔁 Décision modifiée par le médecin-conseil ».
	/// </summary>
	public static string ComposerHtml(AvisControleMedical a, int? decisionPrecedente = null)
	{
		var sb = new StringBuilder();
		sb.Append("🩺 <b>Avis du contrôle médical CNAS</b>\n\n");
		sb.Append("Décision : <b>").Append(H(Libelle(a.Decision))).Append("</b>\n");
		if (decisionPrecedente is { } precedente)
			sb.Append("🔁 Décision modifiée par le médecin-conseil (auparavant : ").Append(H(Libelle(precedente))).Append(")\n");
		// Decision 4 carries no per-medicine outcome, so a note explains why the lines below may
		// all read "sans décision".
		if (a.Decision == 4)
			sb.Append("<i>Le médecin-conseil convoque l'assuré : aucune décision par médicament, rien n'est pris en charge en l'état.</i>\n");
		sb.Append('\n');

		sb.Append("🧾 Ordonnance <b>N° ").Append(H(a.NumFact)).Append("</b>");
		if (a.DateFact is { } dateF) sb.Append(" du ").Append(dateF.ToString("dd/MM/yyyy", Culture));
		sb.Append('\n');

		var nom = string.IsNullOrWhiteSpace(a.Beneficiaire) ? "bénéficiaire inconnu" : a.Beneficiaire.Trim();
		sb.Append("👤 ").Append(H(nom));
		// The relationship label from ChifaCodes is appended without H escaping, unlike the other
		// fields.
		if (!string.IsNullOrWhiteSpace(a.RangAd)) sb.Append(" (").Append(ChifaCodes.LienAyantDroit(a.RangAd)).Append(')');
		if (!string.IsNullOrWhiteSpace(a.NumAssure)) sb.Append(" — n° d'assuré ").Append(H(a.NumAssure.Trim()));
		sb.Append('\n');

		if (!string.IsNullOrWhiteSpace(a.Telephone))
		{
			sb.Append("📞 ").Append(H(a.Telephone!.Trim()));
			if (!string.IsNullOrWhiteSpace(a.TelephoneDe))
				sb.Append(" (numéro de ").Append(H(a.TelephoneDe!.Trim())).Append(')');
			sb.Append('\n');
		}

		if (!string.IsNullOrWhiteSpace(a.Objet)) sb.Append("💊 Objet de la demande : ").Append(H(a.Objet.Trim())).Append('\n');

		if (!string.IsNullOrWhiteSpace(a.RefCm))
			sb.Append("Réf. CM : ").Append(H(a.RefCm.Trim()));
		// The " · " separator is only needed when a CM reference was written just before; the line
		// break after it is added only if one of the two parts exists.
		if (a.DateCm is { } dateCm) sb.Append(string.IsNullOrWhiteSpace(a.RefCm) ? "" : " · ").Append("réponse du ").Append(dateCm.ToString("dd/MM/yyyy", Culture));
		if (!string.IsNullOrWhiteSpace(a.RefCm) || a.DateCm is not null) sb.Append('\n');

		// A null, zero or negative amount hides the whole amount line, including the CNAS share.
		if (a.MontantFacture is > 0)
		{
			sb.Append("💵 Montant de l'ordonnance : ").Append(Da(a.MontantFacture.Value));
			if (a.PartCnas is { } part) sb.Append(" · part CNAS : <b>").Append(Da(part)).Append("</b>");
			sb.Append('\n');
		}

		if (a.Lignes.Count > 0)
		{
			sb.Append("\n<b>Médicaments (").Append(a.Lignes.Count).Append(")</b>\n");
			foreach (var l in a.Lignes.Take(MaxLignes))
				sb.Append(DecrireLigne(l)).Append('\n');
			if (a.Lignes.Count > MaxLignes)
				sb.Append("… et ").Append(a.Lignes.Count - MaxLignes).Append(" autre(s).\n");
		}

		// The advice block always ends the message; unknown codes fall back to pointing the user
		// to CHIFA.
		sb.Append('\n').Append(QueFaire(a.Decision));
		return sb.ToString();
	}

	private static string DecrireLigne(LigneAvisControleMedical l)
	{
		var accord = l.QteAccord ?? 0;
		var rejet = l.QteRej ?? 0;
		// A line with both accorded and rejected quantities is partial (⚠️); one with neither gets
		// the neutral icon and the "sans décision" mention.
		var icone = rejet > 0 && accord > 0 ? "⚠️"
			: rejet > 0 ? "⛔"
			: accord > 0 ? "✅"
			: "▫️";
		// When the designation is empty, the registration number stands in so the line is never
		// nameless.
		var designation = string.IsNullOrWhiteSpace(l.Designation) ? "code " + l.NumEnr : l.Designation.Trim();
		var sb = new StringBuilder();
		sb.Append(icone).Append(' ').Append(H(designation)).Append(" — demandé ").Append(Qte(l.Qte));
		if (accord > 0) sb.Append(" · accordé <b>").Append(Qte(accord)).Append("</b>");
		if (rejet > 0) sb.Append(" · rejeté <b>").Append(Qte(rejet)).Append("</b>");
		if (accord == 0 && rejet == 0) sb.Append(" · sans décision");
		if (l.Montant > 0) sb.Append(" · ").Append(Da(l.Montant));
		return sb.ToString();
	}

	private static string QueFaire(int decision) => decision switch
	{
		1 => "👉 Signez la facture dans CHIFA (Vente CHIFA) pour la transmettre à la CNAS.",
		2 => "👉 Signez la facture dans CHIFA ; les médicaments rejetés ne seront pas remboursés — prévenez le patient.",
		3 => "👉 La CNAS ne prend rien en charge sur cette ordonnance : prévenez le patient avant toute délivrance remboursée.",
		4 => "👉 Prévenez le patient : il doit se présenter au contrôle médical de la CNAS. Rien n'est remboursé sur cette ordonnance en l'état.",
		_ => "👉 Consultez la réponse dans CHIFA."
	};

	/// <summary>
	/// "0.##" drops trailing zeros: 2m shows "2", 1.5m shows "1,5".
	/// </summary>
	private static string Qte(decimal q) => q.ToString("0.##", Culture);
	private static string Da(decimal m) => m.ToString("N2", Culture) + " DA";

	/// <summary>Échappement HTML : les noms d'assuré peuvent contenir <c>&amp;</c>.</summary>
	private static string H(string? texte) => (texte ?? string.Empty)
		.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

	private static CultureInfo CreerCulture()
	{
		// The culture from GetCultureInfo is read-only, so it is cloned before its group separator
		// is changed. With a plain space, 12345.5m renders as "12 345,50 DA" through Da.
		var c = (CultureInfo)CultureInfo.GetCultureInfo("fr-DZ").Clone();
		c.NumberFormat.NumberGroupSeparator = " ";
		return c;
	}

	/// <summary>
	/// Declared after CreerCulture but used by every formatter. Static initialisation runs before
	/// any method of the class, so Culture is set before the first use.
	/// </summary>
	private static readonly CultureInfo Culture = CreerCulture();
}
