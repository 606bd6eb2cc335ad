/*
 * Builds the French instruction text sent with vignette photos to the AI model. It asks for a
 * single JSON object shaped like VignetteParseResult, VignetteValidation and LigneVignetteDraft.
 * The only variable part is the multi-photo paragraph, chosen by whether the user gave a quantity
 * per photo. The rest asks for a literal field-by-field transcription, leaves product matching and
 * price reconciliation to the application, and requires a Photo index on every line.
 */
namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

/// <summary>
/// The keys in the embedded schema mirror the properties of VignetteParseResult, VignetteValidation
/// and LigneVignetteDraft, so renaming a property means updating the prompt too. Several
/// instructions line up with code further on. Photo is 1-based because VignetteQuantites subtracts
/// 1 to index the per-photo quantities. Expiration in YYYY-MM-DD falls to the invariant fallback in
/// VignetteMaterializer.ParseDate. Asking for each price only as printed lets
/// VignettePriceReconciler tell a reconstructed value from a misread one, whereas a price copied
/// into two fields would look coherent.
/// </summary>
public static class VignettePrompts
{
    /// <summary>
    /// Fusion mode, used when avecQuantites is false. The model collapses repeated shots of one
    /// physical vignette into a single line and reports the first image it appears on, so a product
    /// photographed from two angles is not counted twice.
    /// </summary>
    private const string MultiPhotosFusion = "MULTI-PHOTOS : plusieurs images = les mêmes produits vus sous plusieurs angles/lots. Fusionne toutes les vignettes distinctes dans un seul tableau LigneEntrees (une vignette physique = une ligne, ne duplique pas la même vignette photographiée deux fois) ; Photo = la première image où elle apparaît.";

    /// <summary>
    /// Counted mode: every image is a separate user count, so identical vignettes on different
    /// images must stay separate lines. After parsing, VignetteQuantites replaces each line's Qte
    /// with the positive quantity entered for its photo, and merging across images would drop one
    /// of those counts. Example: the same box on photos 1 and 2 with quantities 3 and 5 gives two
    /// lines, of 3 and 5.
    /// </summary>
    private const string MultiPhotosComptees = "MULTI-PHOTOS : chaque image est un comptage distinct, fait par l'utilisateur. Ne fusionne JAMAIS des vignettes venant d'images différentes, même si c'est le même produit : chaque image donne ses propres lignes. Dans une même image, une vignette physique = une ligne.";

    /// <param name="avecQuantites">
    /// Vrai quand l'utilisateur a associé une quantité à chaque photo : la même
    /// vignette vue sur deux images compte alors deux fois, ce qui exclut la
    /// fusion automatique.
    /// </param>
    public static string Extraction(bool avecQuantites = false) => @"Tu es un pharmacien algérien. La photo montre une ou plusieurs vignettes (étiquettes
produit collées sur la boîte) — PAS une facture. Chaque vignette visible = une ligne.

VALIDATION : si la photo ne montre PAS de vignette(s) produit pharmaceutique (ordonnance,
facture, ticket, photo aléatoire…) OU si elle est inexploitable (floue, sombre, tronquée,
illisible) : mets IsInvoice ou QualityOk à false, remplis DocumentType + RejectReason
(message FR prêt à afficher), laisse LigneEntrees vide. N'extrais rien dans ce cas.

" + (avecQuantites ? MultiPhotosComptees : MultiPhotosFusion) + @"
Retourne TOUJOURS UN SEUL objet JSON.

Photo — pour CHAQUE ligne, le numéro de l'image où figure la vignette : 1 pour la
première image fournie, 2 pour la deuxième, etc., dans l'ordre d'envoi. Obligatoire.

OBJECTIF : transcrire la vignette ENTIÈREMENT, champ par champ. Le nom seul ne suffit
JAMAIS à identifier le produit — plusieurs dosages et plusieurs conditionnements
portent le même nom. Ne t'arrête pas au gros libellé : lis toute l'étiquette, y
compris les petits caractères, le code sous le code-barres et les mentions du bas.

Schéma JSON (sans markdown, sans texte autour) :
{
  ""Validation"": { ""IsInvoice"": true, ""QualityOk"": true, ""DocumentType"": """", ""RejectReason"": """" },
  ""LigneEntrees"": [
    { ""ProduitId"": """", ""NumeroEnregistrement"": """", ""CodeBarre"": """",
      ""NomCommercial"": """", ""Dci"": """", ""Dosage"": """", ""Forme"": """", ""Conditionnement"": """",
      ""Laboratoire"": """", ""Ppa"": 0.0, ""Shp"": 0.0, ""PrixVente"": 0.0,
      ""TarifReference"": 0.0, ""CodeCnas"": """",
      ""TexteBrut"": """",
      ""IsUncertain"": false, ""UncertaintyReason"": """", ""Qte"": 1, ""Photo"": 1, ""Lot"": """",
      ""Expiration"": ""YYYY-MM-DD"" }
  ]
}

CHAMPS, par ordre d'importance :

1. NumeroEnregistrement — LE champ le plus fiable, cherche-le en priorité. C'est le
   code d'enregistrement pharmaceutique algérien (décision d'enregistrement) imprimé
   sur chaque vignette, à côté du libellé « D.E. », « DE : », « N° D.E. » ou
   « N° Enreg. » — souvent en haut à droite, ou à côté / en dessous du code-barres.
   Format proche de ""05/14A 190/003"" ou ""12/04B004/433"" (chiffres, une lettre, barres
   obliques, parfois un espace). Recopie-le EXACTEMENT tel qu'imprimé, espaces et
   barres obliques compris. Ne le confonds pas avec le numéro de lot ni avec le prix.
   Attention aux confusions OCR classiques : 0/O, 1/I, 5/S, 8/B. Vide si illisible.

2. CodeBarre — la suite de chiffres imprimée SOUS le code-barres (EAN 13 chiffres, ou
   parfois 8). Uniquement les chiffres, sans espaces. Vide si absent ou illisible.

3. NomCommercial — la désignation commerciale COMPLÈTE. Elle est souvent imprimée sur
   PLUSIEURS lignes ou avec le dosage détaché : recompose-la en entier
   (« VALENS » + « 10 mg » + « comprimés pelliculés B/30 » → ""VALENS 10 mg comprimés
   pelliculés B/30""). N'abrège pas, ne tronque pas, ne t'arrête pas au premier mot.

4. Dosage — la dose seule, avec son unité, telle qu'imprimée (""500 MG"", ""1 G"",
   ""10 mg/ml""). Forme — la forme galénique en toutes lettres si visible (""comprimé
   pelliculé"", ""sirop"", ""suppositoire"", ""collyre""). Conditionnement — le format de
   boîte (""B/30"", ""boîte de 30"", ""flacon 60 ml"").
   Ces trois champs sont ce qui distingue deux produits de même nom : remplis-les dès
   qu'ils sont lisibles, même s'ils figurent déjà dans NomCommercial.

5. Dci — la dénomination commune internationale (molécule) si elle est imprimée, en
   plus du nom de marque. Laboratoire — le fabricant / laboratoire titulaire.

6. LES TROIS PRIX. Relève-les SÉPARÉMENT, chacun uniquement s'il est IMPRIMÉ :
   • Ppa — le prix public algérien, annoncé « P.P.A », « PPA » ou « Prix public ».
   • Shp — l'honoraire du pharmacien, annoncé « SHP » ou « S.H.P ». Il ne vaut que
     0 ; 1,50 ou 2,50 DA. Ne le confonds pas avec un prix : c'est un petit supplément.
   • PrixVente — le prix à payer au comptoir, quand la vignette l'affiche comme tel
     (« Prix de vente », « Prix TTC », ou le seul prix imprimé sur l'étiquette).

   Beaucoup de vignettes n'en portent qu'UN SEUL : mets-le dans le champ qui
   correspond à son intitulé et laisse les deux autres à 0.0. Si un seul prix est
   imprimé SANS intitulé, mets-le dans PrixVente.

   NE CALCULE RIEN et ne recopie pas un prix dans deux champs : le rapprochement
   (PrixVente = P.P.A + SHP) est fait ensuite par l'application. Un champ que tu
   remplis par déduction fabrique une fausse cohérence et empêche de détecter une
   mauvaise lecture.

   TarifReference — le tarif de référence de remboursement (« T.R », « tarif de
   référence ») quand il est imprimé séparément. CodeCnas — le code CNAS /
   remboursement s'il apparaît. N'invente rien : 0.0 / """" si absent.

7. TexteBrut — la transcription littérale de TOUTES les lignes lisibles de la vignette,
   séparées par « | », dans l'ordre d'impression. C'est le filet de sécurité quand un
   champ structuré t'échappe : n'y résume pas, recopie.

RÈGLES :
- Laisse ProduitId vide (le matching est fait ensuite, localement).
- Lot / Expiration : uniquement si effectivement visibles sur la vignette ou l'emballage
  photographié — sinon laisse vide, l'utilisateur les complètera.
- Qte = 1 par défaut (une vignette = un article), sauf si un nombre d'unités est
  explicitement indiqué sur la photo (ex. un lot de boîtes empilées avec un compte visible).
- IsUncertain=true + UncertaintyReason (FR court) si tu doutes d'une lecture. Un
  NumeroEnregistrement illisible n'est PAS une incertitude en soi : laisse-le vide et
  remplis le reste.
- Champs absents : """" ou 0. Dates YYYY-MM-DD. Retourne UNIQUEMENT le JSON.";
}
