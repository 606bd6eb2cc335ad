using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DalvoNo.ChifaWorker
{
/// <summary>
/// Décodage pur (sans carte, sans DLL CHIFA, sans I/O) des fichiers d'historique
/// de la puce V2 : Delivrances.001–.004 et Prescriptions.001–.004.
///
/// Structure :
///  - 4 fichiers de 100 enregistrements. Dans le fichier N, index global = (N−1) × 100 + position.
///  - Enregistrement de délivrance : 192 caractères hexadécimaux ; de prescription : 170.
///  - Champs délivrance (10) : NumFactPresc, CodePsPresc, NumFactDeliv, CodePsDeliv,
///    NumEnr, Qte, Duree, Posologie, Ppa, DateDeliv (JJMMAAAA).
///  - Champs prescription utilisés : datePresc (1), CodePs (2), rang (3), NumFactPresc (5).
///
/// La jointure délivrance↔prescription se fait positionnellement (par Index), jamais
/// sur le NumFact : plusieurs officines peuvent produire le même NumFactPresc sur la
/// même carte.
/// </summary>
public sealed class DelivranceCarteBrute
{
    public int Index { get; set; }
    public string NumFactDeliv { get; set; }
    public string CodePsDeliv { get; set; }
    public string NumFactPresc { get; set; }
    public string CodePsPresc { get; set; }
    public string NumEnr { get; set; }
    public decimal Qte { get; set; }
    public decimal Duree { get; set; }
    public string Posologie { get; set; }
    public decimal Ppa { get; set; }
    public DateTime? DateDeliv { get; set; }
    /// <summary>Rang de l'ayant droit, repris de la prescription correspondante
    /// (Prescriptions.00N).</summary>
    public string Rang { get; set; }
    public DateTime? DatePresc { get; set; }
}

public static class PuceV2Decoder
{
    /// <summary>Enregistrements par fichier.</summary>
    public const int NbEnregistrements = 100;

    /// <summary>Taille fixe d'un enregistrement de délivrances.</summary>
    public const int TailleDelivrance = 192;

    /// <summary>Taille fixe d'un enregistrement de prescriptions.</summary>
    public const int TaillePrescription = 170;

    /// <summary>En-tête de chaque enregistrement, ignoré au décodage.</summary>
    private const int TailleEntete = 8;
    private const int NbChamps = 10;

    /// <summary>Nombre de fichiers (.001–.004).</summary>
    public const int NbFichiers = 4;

    /// <summary>
    /// Décode un fichier Delivrances.00N (hex majuscule contigu).
    /// Index global = (indexFichier − 1) × 100 + position dans le fichier.
    /// Les enregistrements non décodables ou vides sont ignorés, jamais d'exception remontée.
    /// </summary>
    public static List<DelivranceCarteBrute> DecoderDelivrances(string hexFichier, int indexFichier)
    {
        var resultat = new List<DelivranceCarteBrute>();
        if (string.IsNullOrWhiteSpace(hexFichier)) return resultat;

        // Trailing characters shorter than a full record are ignored, and at most 100 records are
        // read.
        int nb = Math.Min(NbEnregistrements, hexFichier.Length / TailleDelivrance);
        for (int e = 0; e < nb; e++)
        {
            var champs = Champs(hexFichier.Substring(e * TailleDelivrance, TailleDelivrance));
            if (champs == null || TousVides(champs)) continue;

            resultat.Add(new DelivranceCarteBrute
            {
                Index = (indexFichier - 1) * NbEnregistrements + e + 1,
                NumFactPresc = champs[0],
                CodePsPresc = champs[1],
                NumFactDeliv = champs[2],
                CodePsDeliv = champs[3],
                NumEnr = champs[4],
                Qte = Nombre(champs[5]),
                Duree = Nombre(champs[6]),
                Posologie = champs[7],
                Ppa = Nombre(champs[8]),
                DateDeliv = Date(champs[9])
            });
        }
        return resultat;
    }

    /// <summary>
    /// Décode un fichier Prescriptions.00N. Clé = index global (1..400) de l'enregistrement,
    /// afin de joindre positionnellement chaque délivrance à sa prescription.
    /// Enregistrement fixe de 170 caractères, 10 champs.
    /// </summary>
    public static Dictionary<int, DelivranceCarteBrute> DecoderPrescriptions(string hexFichier, int indexFichier)
    {
        var resultat = new Dictionary<int, DelivranceCarteBrute>();
        if (string.IsNullOrWhiteSpace(hexFichier)) return resultat;

        int nb = Math.Min(NbEnregistrements, hexFichier.Length / TaillePrescription);
        for (int e = 0; e < nb; e++)
        {
            var champs = Champs(hexFichier.Substring(e * TaillePrescription, TaillePrescription));
            if (champs == null || TousVides(champs)) continue;

            int index = (indexFichier - 1) * NbEnregistrements + e + 1;
            // Prescription fields follow their own order: date at 0, code at 1, rank at 2, invoice
            // at 4; field 3 is not used.
            resultat[index] = new DelivranceCarteBrute
            {
                Index = index,
                DatePresc = Date(champs[0]),
                CodePsPresc = champs[1],
                Rang = champs[2],
                NumFactPresc = champs[4]
            };
        }
        return resultat;
    }

    /// <summary>
    /// Jointure délivrance↔prescription par Index — jamais par NumFact (officines multiples).
    /// Renseigne rang/datePresc depuis la prescription correspondante. Les délivrances sans
    /// prescription correspondante ou sans rang sont écartées.
    /// </summary>
    public static List<DelivranceCarteBrute> Apparier(
        IEnumerable<DelivranceCarteBrute> delivrances,
        IReadOnlyDictionary<int, DelivranceCarteBrute> prescriptions)
    {
        var resultat = new List<DelivranceCarteBrute>();
        foreach (var deliv in delivrances)
        {
            // The match is by global index only, so a delivery and its prescription must come from
            // the same file number and position.
            if (!prescriptions.TryGetValue(deliv.Index, out var presc)) continue;
            // Without a rank, the dependant cannot be identified, so the delivery is dropped.
            if (string.IsNullOrWhiteSpace(presc.Rang)) continue;

            // Rang and DatePresc are written into the delivery object itself rather than a copy.
            deliv.Rang = presc.Rang.Trim();
            deliv.DatePresc = presc.DatePresc;
            resultat.Add(deliv);
        }
        return resultat;
    }

    /// <summary>
    /// Un fichier est « vide » quand il ne produit aucun enregistrement de délivrance
    /// décodable sur ses 100 positions.
    /// </summary>
    public static bool EstVide(string hexFichier, int indexFichier)
    {
        // Decodes the whole file only to count records; an empty or blank string counts as empty.
        return DecoderDelivrances(hexFichier, indexFichier).Count == 0;
    }

    // ---------------------------------------------------------------------
    //  Bas niveau
    // ---------------------------------------------------------------------

    /// <summary>
    /// Décode un enregistrement (hex au caractère près) en ses 10 champs.
    /// Format : [rubrique][longueur][valeur] répété 10 fois, après un
    /// en-tête de 8 caractères. Valeurs = ASCII puis trim.
    /// Retourne null si l'enregistrement ne s'enchaîne pas proprement.
    /// </summary>
    private static string[] Champs(string enregistrement)
    {
        try
        {
            if (enregistrement.Length <= TailleEntete) return null;
            string ch = enregistrement.Substring(TailleEntete);
            var champs = new string[NbChamps];
            for (int i = 0; i < NbChamps; i++)
            {
                // Each field needs 2 hex digits for the rubric and 2 for the length, then length×2
                // hex digits of value.
                if (ch.Length < 4) return null;
                // rubrique = ch.Substring(0,2), non vérifiée
                int lg = Convert.ToInt32(ch.Substring(2, 2), 16);
                // A length that runs past the record end makes the whole record unreadable, not
                // just truncated.
                if (4 + lg * 2 > ch.Length) return null;
                var valeur = ch.Substring(4, lg * 2);
                champs[i] = Ascii(valeur).Trim();
                ch = ch.Substring(4 + lg * 2);
            }
            return champs;
        }
        catch
        {
            // Invalid hex makes Convert throw; that is turned into null so the record is skipped.
            return null;
        }
    }

    private static bool TousVides(string[] champs)
    {
        foreach (var c in champs) if (!string.IsNullOrEmpty(c)) return false;
        return true;
    }

    /// <summary>
    /// ASCII par paires d'hexadécimaux. Les octets nuls de remplissage sont supprimés.
    /// </summary>
    private static string Ascii(string hex)
    {
        // An odd trailing hex digit is ignored by the integer division.
        var octets = new byte[hex.Length / 2];
        for (int i = 0; i < octets.Length; i++)
            octets[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

        return Encoding.ASCII.GetString(octets).Replace("\0", "");
    }

    /// <summary>
    /// Nombre de Qte/Ppa/Duree (séparateur décimal '.' en théorie ; on tolère "85,00").
    /// </summary>
    private static decimal Nombre(string texte)
    {
        if (string.IsNullOrWhiteSpace(texte)) return 0m;
        // A comma becomes a point, e.g. "85,00" gives 85.00; thousands separators using a comma
        // would be misread.
        if (!decimal.TryParse(texte.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var nombre))
            return 0m;
        return nombre;
    }

    /// <summary>Dates JJMMAAAA ; les années antérieures ou égales à 1990 sont rejetées.</summary>
    private static DateTime? Date(string jjmmaaaa)
    {
        if (string.IsNullOrWhiteSpace(jjmmaaaa)) return null;
        var t = jjmmaaaa.Trim();
        if (t.Length != 8) return null;
        if (!DateTime.TryParseExact(t, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return null;
        // Valid dates with a year up to 1990 are treated as garbage and return null.
        if (date.Year <= 1990) return null; // années invalides du type 1197
        return date.Date;
    }
}
}
