/*
 * Builds printable regulatory forms as FicheDocument objects made of blocks: identification
 * fields, tables, check lists, notice text and signature boxes. ConstruireAsync reads the
 * regulatory deadline row for a code from a context it creates, then sends the case-insensitive
 * code to one of the pure builders below. Some builders first get rows from a source query:
 * psychotropic stock, expired lots or employee visits. The pure builders take every input as a
 * parameter, including the current date, so they can be called without a database.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches.Reglementation.Documents;

/// <summary>
/// Construit les fiches réglementaires pré-remplies depuis les données de la base, à imprimer puis à classer.
///
/// Deux natures. <b>Registre</b> : la fiche reprend ce que la base connaît (stock théorique, lots périmés,
/// visites des employés) et laisse la place au contrôle. <b>Suivi</b> : la dernière réalisation et la prochaine
/// échéance y figurent, les interventions sont ensuite consignées à la main (date, intervenant, référence).
/// </summary>
public static class DocumentsReglementaires
{
	/// <summary>
	/// A fixed French culture is used for every month name, day name, date and decimal format, so
	/// the output does not depend on the machine culture; with "0.##" a quantity of 2.5 prints as
	/// "2,5".
	/// </summary>
	private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

	/// <summary>Codes donnant lieu à une fiche imprimable, avec le nom de la fiche.</summary>
	private static readonly Dictionary<string, string> Fiches = new(StringComparer.OrdinalIgnoreCase)
	{
		["froid-releve"] = "Fiche de relevé des températures",
		["thermometre-etalonnage"] = "Fiche de suivi des contrôles",
		["extincteurs-visuel"] = "Registre de contrôle des extincteurs",
		["extincteurs"] = "Registre de contrôle des extincteurs",
		["psy-inventaire"] = "Fiche d'inventaire des psychotropes",
		["perimes-elimination"] = "Bordereau de remise des périmés",
		["auto-inspection"] = "Check-list d'auto-contrôle",
		["trousse-secours"] = "Check-list de la trousse de secours",
		["deratisation"] = "Fiche de suivi des interventions",
		["balance-verification"] = "Fiche de suivi des vérifications",
		["installation-electrique"] = "Fiche de suivi des vérifications",
		["visite-medicale"] = "Suivi de la médecine du travail",
	};

	/// <summary>
	/// A null code gives false rather than a dictionary lookup; lookups ignore case, so
	/// "FROID-RELEVE" is accepted too.
	/// </summary>
	public static bool Existe(string code) => code is not null && Fiches.ContainsKey(code);

	/// <summary>
	/// Returns null both for a null code and for a code with no form; ConstruireAsync falls back to
	/// a generic title in that case.
	/// </summary>
	public static string? Nom(string code) => code is not null && Fiches.TryGetValue(code, out var n) ? n : null;

	/// <summary>
	/// Keys are exposed as stored, with the casing written in the dictionary.
	/// </summary>
	public static IEnumerable<string> Codes => Fiches.Keys;

	/// <summary>
	/// The factory is called once and the resulting context is disposed when the method returns.
	/// Every query in the chosen branch runs in sequence on that one context, because the queries
	/// are awaited one after another inside the switch.
	/// </summary>
	public static async Task<FicheDocument> ConstruireAsync(
		string code, Func<AppDbContext> db, DateTime maintenant, CancellationToken ct = default)
	{
		await using var ctx = db();
		// Several rows can share a code, one per employee for medical visits. Ordering by
		// EmployeSetId before taking the first makes the chosen row the same on every call. The
		// row is fetched for every code, but only the check-list, psychotropic and generic
		// branches use it.
		var ligne = await ctx.EcheancesReglementaires.AsNoTracking()
			.Where(e => e.Code == code).OrderBy(e => e.EmployeSetId).FirstOrDefaultAsync(ct);

		// The code is lowered with the invariant culture so the switch matches the same codes as
		// the case-insensitive dictionary. Both extinguisher codes read the row coded
		// "extincteurs", which holds the yearly check. Codes not listed here, such as
		// "deratisation", get the generic follow-up form titled from the dictionary.
		return code.ToLowerInvariant() switch
		{
			"froid-releve" => ReleveTemperatures(maintenant),
			"extincteurs" or "extincteurs-visuel" => Extincteurs(
				await ctx.EcheancesReglementaires.AsNoTracking().FirstOrDefaultAsync(e => e.Code == "extincteurs", ct),
				maintenant),
			"psy-inventaire" => InventairePsychotropes(
				ligne, await PsychotropesEnStockAsync(ctx, ct), maintenant),
			"perimes-elimination" => BordereauPerimes(await LotsPerimesAsync(ctx, maintenant, ct), maintenant),
			"auto-inspection" => CheckList(ligne, "Check-list d'auto-contrôle « prêt pour l'inspection »",
				PointsInspection, maintenant),
			"trousse-secours" => CheckList(ligne, "Check-list de la trousse de premiers secours",
				PointsTrousse, maintenant),
			"visite-medicale" => MedecineDuTravail(await VisitesAsync(ctx, ct), maintenant),
			_ => SuiviInterventions(ligne, Nom(code) ?? "Fiche de suivi", maintenant),
		};
	}

	// ===== Constructeurs purs (testables sans base) ===================================================

	/// <summary>
	/// Relevé mensuel à deux passages par jour sur thermomètre mini-maxi, avec les champs d'identification du
	/// réfrigérateur et du thermomètre.
	/// </summary>
	public static FicheDocument ReleveTemperatures(DateTime maintenant)
	{
		// Every day of the month is listed from the first, whatever day maintenant falls on; the
		// subtitle turns "février 2024" into "Février 2024" through ToTitleCase.
		var debut = new DateTime(maintenant.Year, maintenant.Month, 1);

		var fiche = new FicheDocument
		{
			Titre = "Relevé des températures — réfrigérateur",
			SousTitre = $"{Fr.TextInfo.ToTitleCase(debut.ToString("MMMM yyyy", Fr))} · plage admise 2 °C à 8 °C",
			NomFichier = $"Releve-temperatures-{debut:yyyy-MM}",
		};

		fiche.Blocs.Add(new BlocChamps()
			.Ajouter("Réfrigérateur / emplacement", null)
			.Ajouter("Thermomètre (n°, mini-maxi)", null));

		// The table has ten columns: the day column, four for each of the two passes, each tagged
		// with the pass name, and one observation column. Every row below must hold exactly ten
		// cells to match.
		var t = new BlocTableau { HauteurLigne = 16 };
		t.Colonnes.Add(new ColonneFiche("Jour", 9, AlignementFiche.Gauche));
		foreach (var g in new[] { "MATIN", "SOIR" })
		{
			t.Colonnes.Add(new ColonneFiche("Heure", 7, AlignementFiche.Centre, g));
			t.Colonnes.Add(new ColonneFiche("Mini °C", 7, AlignementFiche.Centre, g));
			t.Colonnes.Add(new ColonneFiche("Maxi °C", 7, AlignementFiche.Centre, g));
			t.Colonnes.Add(new ColonneFiche("Visa", 7, AlignementFiche.Centre, g));
		}
		t.Colonnes.Add(new ColonneFiche("Observation / action si hors 2-8 °C", 35));

		// The loop stops when adding a day moves into the next month, so February 2024 gives 29
		// rows and April gives 30. Each row shows the two-digit day and the abbreviated French day
		// name, with nine empty cells to be filled by hand.
		for (var j = debut; j.Month == debut.Month; j = j.AddDays(1))
			t.Lignes.Add([j.ToString("dd ddd", Fr), null, null, null, null, null, null, null, null, null]);
		fiche.Blocs.Add(t);

		fiche.Blocs.Add(new BlocTexte(
			"Hors de 2 °C à 8 °C : isoler les produits concernés, noter l'action menée et prévenir le pharmacien " +
			"titulaire. Remettre le thermomètre mini-maxi à zéro après chaque relevé.", false));
		// The larger box height leaves room for an end-of-month visa.
		fiche.Blocs.Add(new BlocSignatures(["Visa du pharmacien titulaire (fin de mois)"]) { Hauteur = 44 });
		return fiche;
	}

	/// <summary>
	/// annuel may be null when no "extincteurs" row exists; the two date fields are then left empty
	/// for handwriting, like a row with no dates.
	/// </summary>
	public static FicheDocument Extincteurs(EcheanceReglementaireSet? annuel, DateTime maintenant)
	{
		var fiche = new FicheDocument
		{
			Titre = "Registre de contrôle des extincteurs",
			SousTitre = "Contrôle visuel mensuel et vérification annuelle",
			Paysage = true,
			NomFichier = $"Registre-extincteurs-{maintenant:yyyy-MM}",
		};

		fiche.Blocs.Add(new BlocChamps()
			.Ajouter("Dernière vérification annuelle", annuel?.DerniereRealisation?.ToString("dd/MM/yyyy", Fr))
			.Ajouter("Prochaine vérification annuelle", annuel?.ProchaineEcheance?.ToString("dd/MM/yyyy", Fr))
			.Ajouter("Prestataire", null)
			.Ajouter("N° d'attestation", null));

		// The table has no data rows: LignesVides gives 14 blank lines for monthly checks. Each of
		// the four visual-check columns is passed the same label and the flag true.
		var t = new BlocTableau { HauteurLigne = 22, LignesVides = 14 };
		t.Colonnes.Add(new ColonneFiche("Date", 8, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("N° extincteur", 7, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("Emplacement", 15));
		t.Colonnes.Add(new ColonneFiche("Type (eau, CO2, poudre)", 10));
		t.Colonnes.Add(new ColonneFiche("Accessible", 6.5, AlignementFiche.Centre, "CONTRÔLE VISUEL", true));
		t.Colonnes.Add(new ColonneFiche("Plombé", 6.5, AlignementFiche.Centre, "CONTRÔLE VISUEL", true));
		t.Colonnes.Add(new ColonneFiche("Manomètre au vert", 7, AlignementFiche.Centre, "CONTRÔLE VISUEL", true));
		t.Colonnes.Add(new ColonneFiche("Étiquette à jour", 7, AlignementFiche.Centre, "CONTRÔLE VISUEL", true));
		t.Colonnes.Add(new ColonneFiche("Observations", 20));
		t.Colonnes.Add(new ColonneFiche("Visa", 7, AlignementFiche.Centre));
		fiche.Blocs.Add(t);
		fiche.Blocs.Add(new BlocTexte(
			"Extincteur déplacé, déplombé, manomètre hors zone verte ou étiquette dépassée : le signaler au " +
			"titulaire le jour même.", false));
		return fiche;
	}

	/// <summary>
	/// Inventaire des psychotropes à partir du stock théorique : les écarts avec le compté sont à inscrire et à
	/// justifier (décret 19-379 art. 36).
	/// </summary>
	public static FicheDocument InventairePsychotropes(
		EcheanceReglementaireSet? ligne, IReadOnlyList<PsychotropeEnStock> stock, DateTime maintenant)
	{
		// La fiche porte le trimestre de la prochaine échéance, à défaut celui du jour.
		var reference = ligne?.ProchaineEcheance ?? maintenant;
		// The quarter comes from the month: November gives (11 - 1) / 3 + 1 = 4, printed "4e", and
		// January gives 1, printed "1er". The file name then reads, for example,
		// "Inventaire-psychotropes-2024-T4".
		var trimestre = (reference.Month - 1) / 3 + 1;

		var fiche = new FicheDocument
		{
			Titre = "Inventaire des psychotropes",
			SousTitre = $"{(trimestre == 1 ? "1er" : trimestre + "e")} trimestre {reference.Year} · stock théorique " +
				$"du {maintenant:dd/MM/yyyy à HH:mm}",
			Paysage = true,
			NomFichier = $"Inventaire-psychotropes-{reference.Year}-T{trimestre}",
		};

		fiche.Blocs.Add(new BlocChamps()
			.Ajouter("Date de l'inventaire", null)
			.Ajouter("Réalisé par", null));

		var t = new BlocTableau { HauteurLigne = 18, LignesVides = 4 };
		// The footer is left null when the stock is empty. Otherwise it counts lots and sums
		// quantities, with the plural chosen on the sum: a total of 1.5 prints "boîte" and 2
		// prints "boîtes".
		t.Pied = stock.Count == 0
			? null
			: $"{stock.Count} {(stock.Count > 1 ? "lots" : "lot")} · {stock.Sum(s => s.Qte).ToString("0.##", Fr)} " +
				$"{(stock.Sum(s => s.Qte) >= 2 ? "boîtes" : "boîte")} en stock théorique";
		// Set for the empty-list case; the text states that the database lists no classified
		// psychotropic in stock.
		t.SiVide = "Aucun psychotrope classé (listes I / II ou stupéfiant) en stock d'après la base.";
		t.Colonnes.Add(new ColonneFiche("Produit", 24));
		t.Colonnes.Add(new ColonneFiche("DCI", 16));
		t.Colonnes.Add(new ColonneFiche("Liste", 6, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("Lot", 9));
		t.Colonnes.Add(new ColonneFiche("Péremption", 8, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("Stock théorique", 8, AlignementFiche.Droite));
		t.Colonnes.Add(new ColonneFiche("Compté", 8, AlignementFiche.Droite));
		t.Colonnes.Add(new ColonneFiche("Écart", 7, AlignementFiche.Droite));
		t.Colonnes.Add(new ColonneFiche("Justification de l'écart", 22));

		// Nine cells per row match the nine columns. Theoretical stock is pre-filled, while the
		// counted, difference and justification cells stay empty for the inventory. An unknown
		// expiry gives an empty cell.
		foreach (var s in stock)
			t.Lignes.Add([s.Produit, s.Dci, s.Liste, s.Lot,
				s.Expiration?.ToString("MM/yyyy", Fr), s.Qte.ToString("0.##", Fr), null, null, null]);
		fiche.Blocs.Add(t);

		fiche.Blocs.Add(new BlocTexte(
			"Tout écart est signalé et justifié auprès de la commission de wilaya (art. 36). Une copie de " +
			"l'inventaire est adressée à la commission de wilaya, une autre à la commission nationale (art. 35). " +
			"L'inventaire du 31 décembre vaut inventaire annuel. Référence : décret exécutif n° 19-379 du 31/12/2019.",
			false));
		fiche.Blocs.Add(new BlocSignatures(["Le pharmacien titulaire"]));
		return fiche;
	}

	/// <summary>
	/// lots normally comes from LotsPerimesAsync, already grouped and sorted by expiry and then by
	/// product.
	/// </summary>
	public static FicheDocument BordereauPerimes(IReadOnlyList<LotPerime> lots, DateTime maintenant)
	{
		var fiche = new FicheDocument
		{
			Titre = "Bordereau de remise des médicaments périmés",
			SousTitre = $"Déchets d'activités de soins · lots périmés en stock au {maintenant:dd/MM/yyyy}",
			NomFichier = $"Bordereau-perimes-{maintenant:yyyy-MM-dd}",
		};

		fiche.Blocs.Add(new BlocChamps()
			.Ajouter("Prestataire agréé", null)
			.Ajouter("N° d'agrément", null)
			.Ajouter("Date de remise", null)
			.Ajouter("N° du bordereau", null));

		var t = new BlocTableau { HauteurLigne = 17, LignesVides = 3 };
		// The total is a decimal sum over the lots. Two lots of 1.5 and 0.5 give "Total : 2 lots,
		// 2 boîtes".
		var quantite = lots.Sum(l => l.Qte);
		t.Pied = lots.Count == 0
			? null
			: $"Total : {lots.Count} {(lots.Count > 1 ? "lots" : "lot")}, {quantite.ToString("0.##", Fr)} " +
				$"{(quantite >= 2 ? "boîtes" : "boîte")}";
		t.SiVide = "Aucun lot périmé en stock d'après la base.";
		t.Colonnes.Add(new ColonneFiche("Produit", 44));
		t.Colonnes.Add(new ColonneFiche("Lot", 14));
		t.Colonnes.Add(new ColonneFiche("Péremption", 12, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("Quantité", 10, AlignementFiche.Droite));
		t.Colonnes.Add(new ColonneFiche("Psychotrope", 11, AlignementFiche.Centre));

		// Five cells match the five columns. The psychotropic cell shows "Oui" only for flagged
		// lots and is blank otherwise, so those lots stand out on the slip.
		foreach (var l in lots)
			t.Lignes.Add([l.Produit, l.Lot, l.Expiration?.ToString("MM/yyyy", Fr),
				l.Qte.ToString("0.##", Fr), l.Psychotrope ? "Oui" : ""]);
		fiche.Blocs.Add(t);

		fiche.Blocs.Add(new BlocTexte(
			"Les médicaments périmés sont remis à la filière des déchets d'activités de soins (loi n° 01-19 du " +
			"12/12/2001, décret exécutif n° 03-478 du 09/12/2003) ; les psychotropes périmés suivent la même " +
			"réglementation (décret 19-379, art. 13). Pensez à les sortir du stock dans DalvoNo.", false));
		fiche.Blocs.Add(new BlocSignatures(["Le pharmacien titulaire", "Le prestataire"]));
		return fiche;
	}

	public static FicheDocument CheckList(
		EcheanceReglementaireSet? ligne, string titre, IEnumerable<string> pointsParDefaut, DateTime maintenant)
	{
		// The file name carries only the date, not the code, so both check-list kinds built on the
		// same day get the same name.
		var fiche = new FicheDocument { Titre = titre, NomFichier = $"Check-list-{maintenant:yyyy-MM-dd}" };
		fiche.Blocs.Add(new BlocChamps().Ajouter("Date du contrôle", null).Ajouter("Réalisé par", null));

		// Points stored on the deadline row come first. Each default point is appended after them
		// unless the same text, ignoring case, is already there, so a default already stored is
		// not printed twice.
		var points = RecurrencesTaches.Etapes(ligne?.Etapes);
		foreach (var d in pointsParDefaut)
			if (!points.Contains(d, StringComparer.OrdinalIgnoreCase)) points.Add(d);
		var controle = new BlocControle();
		controle.Points.AddRange(points);
		fiche.Blocs.Add(controle);

		fiche.Blocs.Add(new BlocTexte(
			"Point non conforme : noter l'action corrective et sa date, puis prévenir le pharmacien titulaire." +
			(string.IsNullOrWhiteSpace(ligne?.Reference) ? "" : " Référence : " + ligne!.Reference + "."), false));
		fiche.Blocs.Add(new BlocSignatures(["Le pharmacien titulaire"]));
		return fiche;
	}

	/// <summary>
	/// Fiche de suivi générique : l'obligation, son rythme, la dernière réalisation et la prochaine échéance, puis
	/// un tableau des interventions à consigner à la main.
	/// </summary>
	public static FicheDocument SuiviInterventions(
		EcheanceReglementaireSet? ligne, string titre, DateTime maintenant)
	{
		var fiche = new FicheDocument
		{
			Titre = titre,
			SousTitre = ligne?.Libelle,
			Paysage = true,
			NomFichier = $"Suivi-{ligne?.Code ?? "interventions"}-{maintenant:yyyy-MM-dd}",
		};

		fiche.Blocs.Add(new BlocChamps()
			.Ajouter("Obligation", ligne?.Libelle)
			.Ajouter("Rythme", ligne is null ? null : EcheancesReglementaires.LibellePeriodicite(ligne.PeriodiciteMois))
			.Ajouter("Dernière réalisation", ligne?.DerniereRealisation?.ToString("dd/MM/yyyy", Fr))
			.Ajouter("Prochaine échéance", ligne?.ProchaineEcheance?.ToString("dd/MM/yyyy", Fr)));

		// The reference gets its own text block only when it is not blank, so forms without one
		// show no empty "Référence :" line.
		if (!string.IsNullOrWhiteSpace(ligne?.Reference))
			fiche.Blocs.Add(new BlocTexte("Référence : " + ligne!.Reference, false));

		// Seven columns and twelve blank lines of 24 points for interventions written by hand; no
		// row is pre-filled.
		var t = new BlocTableau { HauteurLigne = 24, LignesVides = 12 };
		t.Colonnes.Add(new ColonneFiche("Date", 9, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("Prestataire / organisme", 20));
		t.Colonnes.Add(new ColonneFiche("Nature de l'intervention", 25));
		t.Colonnes.Add(new ColonneFiche("N° d'attestation / certificat", 14));
		t.Colonnes.Add(new ColonneFiche("Prochaine échéance", 10, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("Observations", 14));
		t.Colonnes.Add(new ColonneFiche("Visa", 8, AlignementFiche.Centre));
		fiche.Blocs.Add(t);
		return fiche;
	}

	/// <summary>
	/// visites comes from VisitesAsync: one entry per active employee, sorted by name.
	/// </summary>
	public static FicheDocument MedecineDuTravail(IReadOnlyList<VisiteEmploye> visites, DateTime maintenant)
	{
		var fiche = new FicheDocument
		{
			Titre = "Suivi de la médecine du travail",
			SousTitre = $"Visites médicales des employés au {maintenant:dd/MM/yyyy}",
			Paysage = true,
			NomFichier = $"Medecine-du-travail-{maintenant:yyyy-MM-dd}",
		};
		fiche.Blocs.Add(new BlocChamps()
			.Ajouter("Médecin du travail / service", null)
			.Ajouter("Téléphone", null));

		// The table gets two blank lines and an empty-list message. Among the seven columns, only
		// the aptitude column receives the flag true, with no label.
		var t = new BlocTableau { HauteurLigne = 22, LignesVides = 2, SiVide = "Aucun employé actif." };
		t.Colonnes.Add(new ColonneFiche("Employé", 22));
		t.Colonnes.Add(new ColonneFiche("Dernière visite", 11, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("Prochaine visite", 11, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("Date de la visite", 11, AlignementFiche.Centre));
		t.Colonnes.Add(new ColonneFiche("Apte", 6, AlignementFiche.Centre, null, true));
		t.Colonnes.Add(new ColonneFiche("Restrictions / observations", 29));
		t.Colonnes.Add(new ColonneFiche("Visa", 8, AlignementFiche.Centre));
		// Seven cells per row: name, last visit, next visit, then four cells left empty for the
		// visit itself. A missing next date prints "à renseigner" so it stands out, while a
		// missing last date stays blank.
		foreach (var v in visites)
			t.Lignes.Add([v.Employe, v.Derniere?.ToString("dd/MM/yyyy", Fr),
				v.Prochaine?.ToString("dd/MM/yyyy", Fr) ?? "à renseigner", null, null, null, null]);
		fiche.Blocs.Add(t);
		fiche.Blocs.Add(new BlocTexte(
			"Référence : loi n° 88-07 du 26/01/1988 ; décret exécutif n° 93-120 du 15/05/1993. Ranger la fiche " +
			"d'aptitude de chaque visite.", false));
		return fiche;
	}

	// ===== Sources =========================================================================================

	/// <summary>
	/// Stock théorique des psychotropes (listes I / II / stupéfiants), regroupé par produit, lot et péremption.
	/// Regroupement et lecture du stock hors du ViewModel pour rester testable.
	/// </summary>
	public static async Task<List<PsychotropeEnStock>> PsychotropesEnStockAsync(
		AppDbContext ctx, CancellationToken ct = default)
	{
		// The joins go from a stock line to its entry line, from the entry's product to the
		// medicine record sharing its Id, and from that to its DCI. Only lines with positive
		// quantity whose DCI is on a psychotropic list or marked as a narcotic are kept. The
		// filter runs in the query, and grouping is done in memory afterwards.
		var lignes = await ctx.Stock.AsNoTracking().Where(s => s.Qte > 0)
			.Join(ctx.LigneEntrees.AsNoTracking(), s => s.LigneEntreeSetId, le => le.Id, (s, le) => new { s, le })
			.Join(ctx.SPMedicaments.AsNoTracking(), x => x.le.ProduitId, m => m.Id, (x, m) => new { x.s, x.le, m })
			.Join(ctx.DCIs.AsNoTracking(), x => x.m.DCIId, d => d.Id, (x, d) => new { x.s, x.le, d })
			.Where(x => x.d.ListePsychotrope != null || x.d.EstStupefiant)
			.Select(x => new { Produit = x.le.Produit.NomCommercial, Dci = x.d.Nom, x.d.ListePsychotrope,
				x.d.EstStupefiant, x.le.Lot, x.le.Expiration, x.s.Qte })
			.ToListAsync(ct);

		// Lines sharing product name, lot and expiry are merged and their quantities summed: stock
		// lines of 3 and 2 for one lot give a single row of 5.
		return lignes
			.GroupBy(l => (l.Produit, l.Lot, l.Expiration))
			.Select(g =>
			{
				var premier = g.First();
				var liste = premier.ListePsychotrope switch
				{
					ListePsychotrope.ListeI => "I",
					ListePsychotrope.ListeII => "II",
					_ => premier.EstStupefiant ? "Stup." : null,
				};
				// A null product name becomes an empty string so the culture-aware sort by name
				// receives no nulls; rows of one product are then ordered by expiry.
				return new PsychotropeEnStock(premier.Produit ?? "", premier.Dci, liste, premier.Lot,
					premier.Expiration, g.Sum(x => x.Qte));
			})
			.OrderBy(p => p.Produit, StringComparer.CurrentCulture)
			.ThenBy(p => p.Expiration)
			.ToList();
	}

	/// <summary>
	/// Lots périmés encore en stock (Qte &gt; 0), d'après les tables <b>Stock</b> et <b>LigneEntrees</b>.
	/// Le stock est regroupé par produit, lot et péremption (plusieurs entrées d'un même lot se cumulent) ; le statut
	/// « Psychotrope » vient de la DCI de la fiche médicament du produit.
	/// Regroupement et lecture du stock hors du ViewModel pour rester testable.
	/// </summary>
	public static async Task<List<LotPerime>> LotsPerimesAsync(
		AppDbContext ctx, DateTime maintenant, CancellationToken ct = default)
	{
		// Only the date part is compared, and the test is strictly earlier. A lot expiring today
		// is not yet listed, while one that expired yesterday is; lots with no expiry are never
		// listed.
		var aujourdhui = maintenant.Date;
		var lignes = await ctx.Stock.AsNoTracking().Where(s => s.Qte > 0)
			.Join(ctx.LigneEntrees.AsNoTracking(), s => s.LigneEntreeSetId, le => le.Id, (s, le) => new { s, le })
			.Where(x => x.le.Expiration != null && x.le.Expiration < aujourdhui)
			.Select(x => new { x.le.ProduitId, Produit = x.le.Produit.NomCommercial, x.le.Lot,
				x.le.Expiration, x.s.Qte })
			.ToListAsync(ct);
		// With no expired stock, the method returns before the second query.
		if (lignes.Count == 0) return [];

		// Statut psychotrope : la fiche médicament (SPMedicaments, même Id que le produit) et sa DCI,
		// classée liste I / II ou stupéfiant.
		var ids = lignes.Select(l => l.ProduitId).Distinct().ToList();
		// A second query finds which of the expired products are psychotropic, through the
		// medicine record with the same Id as the product and its DCI. The products with expired
		// stock are passed as the list of candidate Ids.
		var psychotropes = await ctx.SPMedicaments.AsNoTracking()
			.Where(m => ids.Contains(m.Id))
			.Join(ctx.DCIs.AsNoTracking(), m => m.DCIId, d => d.Id, (m, d) => new { m.Id, d.ListePsychotrope, d.EstStupefiant })
			.Where(x => x.ListePsychotrope != null || x.EstStupefiant)
			.Select(x => x.Id)
			.ToListAsync(ct);
		// Turned into a set so each group's psychotropic test below is a direct lookup.
		var psy = psychotropes.ToHashSet();

		// The product Id is part of the key, so two products sharing a commercial name stay on
		// separate rows. Quantities of entries for the same lot and expiry are summed. Rows are
		// sorted by expiry first, so the oldest lots head the slip.
		return lignes
			.GroupBy(l => (l.ProduitId, l.Produit, l.Lot, l.Expiration))
			.Select(g => new LotPerime(g.Key.Produit ?? "", g.Key.Lot, g.Key.Expiration,
				g.Sum(x => x.Qte), psy.Contains(g.Key.ProduitId)))
			.OrderBy(l => l.Expiration)
			.ThenBy(l => l.Produit, StringComparer.CurrentCulture)
			.ToList();
	}

	/// <summary>Dernière visite et prochaine échéance par employé actif ; dates vides à défaut.</summary>
	private static async Task<List<VisiteEmploye>> VisitesAsync(AppDbContext ctx, CancellationToken ct)
	{
		// Only active employees are read; visit rows for anyone else are fetched but never
		// matched, so they are not printed.
		var employes = await ctx.Set<EmployeSet>().AsNoTracking().Where(e => e.Actif)
			.Select(e => new { e.Id, e.Prenom, e.Nom }).ToListAsync(ct);
		// Only visit rows tied to an employee are read, so the forced Value below always has a
		// value.
		var visites = await ctx.EcheancesReglementaires.AsNoTracking()
			.Where(e => e.Code == "visite-medicale" && e.EmployeSetId != null)
			.Select(e => new { e.EmployeSetId, e.DerniereRealisation, e.ProchaineEcheance })
			.ToListAsync(ct);
		// The dictionary is keyed by employee Id, giving one lookup per employee when building the
		// list.
		var par = visites.ToDictionary(e => e.EmployeSetId!.Value);
		// Employees without a visit row still appear, with both dates null. Trim removes the stray
		// space when the first name or last name is empty.
		return employes
			.Select(e => par.TryGetValue(e.Id, out var v)
				? new VisiteEmploye($"{e.Prenom} {e.Nom}".Trim(), v.DerniereRealisation, v.ProchaineEcheance)
				: new VisiteEmploye($"{e.Prenom} {e.Nom}".Trim(), null, null))
			.OrderBy(v => v.Employe, StringComparer.CurrentCulture).ToList();
	}

	/// <summary>Une ligne du stock théorique des psychotropes (inventaire décret 19-379, art. 35-37).</summary>
	public sealed record PsychotropeEnStock(
		string Produit, string? Dci, string? Liste, string? Lot, DateTime? Expiration, decimal Qte);

	/// <summary>Un lot périmé encore en stock (remise aux déchets médicaux, textes 01-19 et 03-478).</summary>
	public sealed record LotPerime(
		string Produit, string? Lot, DateTime? Expiration, decimal Qte, bool Psychotrope);

	/// <summary>Dernière visite d'un employé et prochaine échéance (médecine du travail, loi 88-07).</summary>
	public sealed record VisiteEmploye(string Employe, DateTime? Derniere, DateTime? Prochaine);

	/// <summary>Points d'une auto-inspection « prête pour l'inspection ».</summary>
	private static readonly string[] PointsInspection =
	{
		"Autorisation d'exploitation et diplôme affichés / disponibles",
		"Registre des psychotropes et ordonnancier à jour, cotés et paraphés",
		"Ordonnances de psychotropes conservées (exemplaire jaune, 2 ans)",
		"Armoire des psychotropes fermée à clé",
		"Tableau des gardes et horaires affichés",
		"Aucun produit périmé en rayon ni en réserve",
		"Relevés de température du réfrigérateur à jour",
		"Extincteurs vérifiés, accessibles, étiquette à jour",
		"Locaux propres, réserve rangée, produits hors du sol",
	};

	/// <summary>
	/// Default kit items, added after any steps stored on the "trousse-secours" row unless already
	/// present.
	/// </summary>
	private static readonly string[] PointsTrousse =
		{ "Compresses stériles", "Bandes et sparadrap", "Pansements adhésifs", "Antiseptique",
		  "Gants à usage unique", "Ciseaux", "Couverture de survie", "Sérum physiologique (dosettes)" };
}
