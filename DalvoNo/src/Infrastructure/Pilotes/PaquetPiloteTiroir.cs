/*
 * Describes the embedded USB-serial cash-drawer driver packages as two fixed static instances,
 * Ser2pl and Plser, each carrying its hardware IDs, a minimum Windows build, an embedded-resource
 * prefix and a table of per-file fingerprints. Tous lists both, and Pour maps a hardware ID to the
 * first package in that list that covers it.
 */
namespace DalvoNo.Infrastructure.Pilotes;

/// <summary>
/// Un paquet de pilote de tiroir-caisse (adaptateur USB-série) embarqué : nom, version,
/// identifiants matériels couverts, premier build Windows visé et empreintes des fichiers.
/// </summary>
public sealed class PaquetPiloteTiroir
{
    /// <summary>
    /// Ser2pl passes this value as its minimum build, while Plser passes 0.
    /// </summary>
    public const int PremierBuildWindows11 = 22000;

    public string Nom { get; }
    public string Version { get; }
    public IReadOnlyList<string> IdsMateriels { get; }
    public int PremierBuildWindows { get; }
    /// <summary>
    /// Both instances build this table with an OrdinalIgnoreCase comparer, so looking up
    /// "ser2pl64.sys" finds the "SER2PL64.sys" entry.
    /// </summary>
    public IReadOnlyDictionary<string, string> Empreintes { get; }

    /// <summary>
    /// Example: Nom "plser" gives "plser.inf", which is also a key in Empreintes.
    /// </summary>
    public string Inf => Nom + ".inf";

    // Préfixe des ressources embarquées du paquet.
    internal string PrefixeRessource { get; }

    private PaquetPiloteTiroir(string nom, string version, string dossierRessource, int premierBuildWindows,
        string[] idsMateriels, Dictionary<string, string> empreintes)
    {
        Nom = nom;
        Version = version;
        // Example: folder TiroirCaisse gives DalvoNo.Pilotes.TiroirCaisse. as the resource name
        // prefix.
        PrefixeRessource = "DalvoNo.Pilotes." + dossierRessource + ".";
        PremierBuildWindows = premierBuildWindows;
        IdsMateriels = idsMateriels;
        Empreintes = empreintes;
    }

    /// <summary>
    /// Covers PIDs 2303 and 2304; Plser covers none of these, so a lookup never matches both
    /// packages.
    /// </summary>
    public static readonly PaquetPiloteTiroir Ser2pl = new(
        "ser2pl", "3.8.36.2", "TiroirCaisse", PremierBuildWindows11,
        new[] { @"USB\VID_067B&PID_2303", @"USB\VID_067B&PID_2304" },
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ser2pl.inf"]     = "814148BEE60AA410E93A0A8C162B6EF519340DF41770AD7220F3A4BD24267A27",
            ["ser2pl.cat"]     = "15F80B906C97866694A9B6D8DD6CAFDD57A079E4FF727ABA4A73F5BC139A3443",
            ["ser2pl.sys"]     = "7DC6F38F02E989920963F095AF92C7CC3C39D6DBAE3A29C05F098AE91C71F597",
            ["SER2PL64.sys"]   = "964B2A0A79C2E5D8F832BF0FABCA13E5E2A967427DD4C40DA938222E32EDF88A"
        });

    public static readonly PaquetPiloteTiroir Plser = new(
        "plser", "5.1.12.0", "TiroirCaissePL2303G", 0,
        new[] { "USB\\VID_067B&PID_23A3", "USB\\VID_067B&PID_23B3", "USB\\VID_067B&PID_23C3",
                "USB\\VID_067B&PID_23D3", "USB\\VID_067B&PID_23E3", "USB\\VID_067B&PID_23F3", "USB\\VID_067B&PID_2323"},
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["plser.inf"]     = "258E70FF133D47998CAECA5B9724D1176F12E33FFD507657A91359237FF9C732",
            ["plser.cat"]     = "F3BAB793ECC9E929C78B38DF21E07843A4075710D9DDF7A4E6F96D8795EB8A7D",
            ["plser.sys"]     = "BE43B140A8AB457832D176F32A33B7B8834F3196FD8F9450870A10E38B572CE4",
            ["plser64.sys"]   = "68CFA9B80CF32B1F4B4E23DB69A873776C0F086AC1BF0E987262E38EBE19A78C",
            ["plser.dll"]     = "494205B5F4EBD753BF03680C6E78511084FBBE0405DA227B964C19F4A7F5A5ED",
            ["plser64.dll"]   = "4D4F2C92AFBB9B22B3767B5C386430B358967BE320F90C3BD583677500FCED3C"
        });

    /// <summary>
    /// Static initializers run in textual order, so Ser2pl and Plser are already built when this
    /// array is created. Pour returns the first match in this order.
    /// </summary>
    public static IReadOnlyList<PaquetPiloteTiroir> Tous { get; } = new[] { Ser2pl, Plser };
    /// <summary>Le paquet adapté à un matériel (DeviceId Windows), ou <c>null</c> si aucun ne le couvre.</summary>
    public static PaquetPiloteTiroir? Pour(string? idMateriel) =>
        idMateriel is null ? null
        : Tous.FirstOrDefault(p => p.IdsMateriels.Contains(idMateriel, StringComparer.OrdinalIgnoreCase));
}
