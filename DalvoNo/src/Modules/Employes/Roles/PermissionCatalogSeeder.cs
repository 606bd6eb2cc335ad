/*
 * Keeps the permission catalogue and the two built-in roles in step with the code. SeedAsync
 * collects resource names from SecureResourceAttribute on the executing assembly's types. It turns
 * them, along with fixed data resources and custom actions, into (Resource, Action) pairs and
 * inserts the ones the table lacks. Newly added derived rights then go to roles that already hold
 * their parent right, the administrator and seller roles are found or created by code, and the
 * administrator is linked to every catalogue entry. All steps share one DbContext from the
 * injected factory and save as they go, so later steps read what earlier ones wrote.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DbContextFactory = System.Func<Microsoft.EntityFrameworkCore.DbContext>;

namespace DalvoNo.Modules.Employes.Roles;

/// <summary>
/// Amorce le catalogue des droits.
/// </summary>
public sealed partial class PermissionCatalogSeeder
{
    /// <summary>
    /// Display names used when looking up or creating the built-in roles; lookups go by the codes
    /// "admin" and "vendeur" first and fall back to these names only for roles without a code.
    /// </summary>
    public const string DefaultAdminRole = "Administrateur";
    public const string DefaultVendeurRole = "Vendeur";

    /// <summary>
    /// Called once per SeedAsync run; the context it returns is disposed at the end of that run.
    /// </summary>
    private readonly DbContextFactory _contextFactory;

    public PermissionCatalogSeeder(DbContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task SeedAsync()
    {
        HashSet<string> resources = DiscoverSecureResources();
        // With no secured type found, nothing is seeded at all, not even the default roles or the
        // administrator's grants.
        if (resources.Count == 0)
        {
            return;
        }

        using DbContext db = _contextFactory();

        // Pairs already stored, materialised once and compared in memory as exact tuples.
        var existing = (await db.Set<PermissionCatalogSet>().AsNoTracking().ToListAsync())
            .Select(p => (p.Resource, p.Action)).ToHashSet();

        // Each discovered resource gets the four generic actions, each data resource gets Read,
        // and the custom actions are appended; duplicates are collapsed ignoring case before
        // stored pairs are removed. Example: resource "Clients" yields Clients/Read,
        // Clients/Create, Clients/Update and Clients/Delete, and any of those already stored drops
        // out.
        var toAdd = resources
            .SelectMany(r => Actions.Select(a => (Resource: r, Action: a)))
            .Concat(DataResources.Select(r => (Resource: r, Action: "Read")))
            .Concat(CustomPermissionActions.All())
            .Distinct<(string Resource, string Action)>(TupleComparerOrdinalIgnoreCase)
            .Where(p => !existing.Contains((p.Resource, p.Action)))
            .Select(p => new PermissionCatalogSet { Resource = p.Resource, Action = p.Action })
            .ToList();

        if (toAdd.Count > 0)
        {
            await db.Set<PermissionCatalogSet>().AddRangeAsync(toAdd);
            // Saving first gives the new entries their database ids, which the two follow-up steps
            // write into role links.
            await db.SaveChangesAsync();
            await ReprendreDroitsAcquisAsync(db, toAdd);
            await OuvrirDonneesDejaVisiblesAsync(db, toAdd);
        }

        // Re-read after the insert so the catalogue used for role grants holds both old and new
        // entries.
        var catalogue = await db.Set<PermissionCatalogSet>().AsNoTracking().ToListAsync();

        (RoleSet admin, _) = await EnsureRoleParDefautAsync(
            db, "admin", DefaultAdminRole,
            "Accès complet à l'application. Ses droits ne se règlent pas.");
        (RoleSet vendeur, bool vientDEtreCree) = await EnsureRoleParDefautAsync(
            db, "vendeur", DefaultVendeurRole,
            "Le comptoir : vendre, encaisser, réceptionner. À ajuster ou à cloner.");
        // Seller defaults are granted only when the role was just created, so rights adjusted
        // later by hand are not restored on each run.
        if (vientDEtreCree)
        {
            await AccorderAsync(db, vendeur.Id, catalogue, DroitsVendeur);
        }

        // Runs after both roles are ensured, because the ensure step may still adopt a codeless
        // role flagged default by its name; whatever codeless role is still flagged default
        // afterwards loses the flag.
        await LibererRolesLivresSansCodeAsync(db);

        // Any existing row counts, whatever its Granted value, so an entry set to not granted for
        // the administrator is left as it is.
        var alreadyGranted = (await db.Set<RolePermissionSet>()
            .Where(rp => rp.RoleId == admin.Id)
            .Select(rp => rp.PermissionId)
            .ToListAsync()).ToHashSet();
        var newGrants = catalogue
            .Where(c => !alreadyGranted.Contains(c.Id))
            .Select(c => new RolePermissionSet { RoleId = admin.Id, PermissionId = c.Id, Granted = true })
            .ToList();

        if (newGrants.Count > 0)
        {
            await db.Set<RolePermissionSet>().AddRangeAsync(newGrants);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Gives each derived right that was just added to the roles holding its parent right. Example:
    /// when EntreeFournisseurJournal/ImporterFacture is among the new entries, every role with a
    /// granted EntreeFournisseurJournal/Create row receives a granted ImporterFacture row, except
    /// roles that already have a row for it. Derived rights not added in this run are skipped, so a
    /// role later stripped of one does not get it back.
    /// </summary>
    private static async Task ReprendreDroitsAcquisAsync(DbContext db, List<PermissionCatalogSet> nouvelles)
    {
        foreach ((string resource, string action, string actionParente) in DroitsRepris)
        {
            PermissionCatalogSet? creee = nouvelles.FirstOrDefault(c =>
                string.Equals(c.Resource, resource, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Action, action, StringComparison.OrdinalIgnoreCase));
            if (creee is null)
            {
                continue;
            }

            // The parent is looked up in the database by plain equality, not through the
            // case-insensitive comparer used in memory.
            PermissionCatalogSet? parente = await db.Set<PermissionCatalogSet>().AsNoTracking()
                .FirstOrDefaultAsync(c => c.Resource == resource && c.Action == actionParente);
            if (parente is null)
            {
                continue;
            }

            List<int> rolesParents = await db.Set<RolePermissionSet>().AsNoTracking()
                .Where(rp => rp.PermissionId == parente.Id && rp.Granted)
                .Select(rp => rp.RoleId)
                .ToListAsync();
            if (rolesParents.Count == 0)
            {
                continue;
            }

            // Roles with any existing row for the new entry are skipped, keeping one row per role
            // and permission.
            HashSet<int> dejaPosees = (await db.Set<RolePermissionSet>().AsNoTracking()
                .Where(rp => rp.PermissionId == creee.Id)
                .Select(rp => rp.RoleId)
                .ToListAsync()).ToHashSet();

            List<RolePermissionSet> nouveaux = rolesParents
                .Where(id => !dejaPosees.Contains(id))
                .Select(id => new RolePermissionSet { RoleId = id, PermissionId = creee.Id, Granted = true })
                .ToList();
            if (nouveaux.Count > 0)
            {
                await db.Set<RolePermissionSet>().AddRangeAsync(nouveaux);
                await db.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Finds a built-in role in three steps, each taking the lowest Id: by code, then a codeless
    /// role flagged default with the given name, then any codeless role with that name. If none
    /// matches, the role is created with code, name and description, flagged default, and Cree is
    /// true. A matched role is flagged default and given the code if it lacked either; its
    /// description is filled only when blank, and its name is never changed.
    /// </summary>
    private static async Task<(RoleSet Role, bool Cree)> EnsureRoleParDefautAsync(
        DbContext db, string code, string nom, string description)
    {
        RoleSet? role = await db.Set<RoleSet>().OrderBy(r => r.Id)
            .FirstOrDefaultAsync(r => r.Code == code)
            ?? await db.Set<RoleSet>().OrderBy(r => r.Id)
                .FirstOrDefaultAsync(r => r.Code == null && r.EstParDefaut && r.Nom == nom)
            ?? await db.Set<RoleSet>().OrderBy(r => r.Id)
                .FirstOrDefaultAsync(r => r.Code == null && r.Nom == nom);

        if (role is null)
        {
            role = new RoleSet { Nom = nom, Code = code, Description = description, EstParDefaut = true };
            db.Set<RoleSet>().Add(role);
            await db.SaveChangesAsync();
            return (role, true);
        }

        if (!role.EstParDefaut || role.Code != code)
        {
            role.EstParDefaut = true;
            role.Code = code;
            if (string.IsNullOrWhiteSpace(role.Description))
            {
                role.Description = description;
            }
            await db.SaveChangesAsync();
        }
        return (role, false);
    }

    /// <summary>
    /// Clears the default flag on every role flagged default but without a code, which after the
    /// ensure steps means roles neither built-in role claimed.
    /// </summary>
    private static async Task LibererRolesLivresSansCodeAsync(DbContext db)
    {
        List<RoleSet> liberes = await db.Set<RoleSet>()
            .Where(r => r.EstParDefaut && r.Code == null)
            .ToListAsync();
        if (liberes.Count == 0)
        {
            return;
        }

        foreach (RoleSet role in liberes)
        {
            role.EstParDefaut = false;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Starting rights for a newly created seller role, given as a resource with its actions;
    /// Identifiants maps them to catalogue ids and drops pairs the catalogue lacks.
    /// </summary>
    public static readonly (string Resource, string[] Actions)[] DroitsVendeur =
    {
        ("Acceuil", ["Read"]),
        ("JournalVentes", ["Read", "Create", "OuvrirTiroir"]),
        ("FactureChifa", ["Read", "Create", "Update", "Delete", "Importer"]),
        ("JournalVenteChifa", ["Read"]),
        ("Instances", ["Read", "Create", "Update", "Delete"]),
        ("Ordonnancier", ["Read", "Create", "Update", "Delete", "Annuler", "Configurer", "CreerClient"]),
        ("LotsSorties", ["Read"]),
        ("FacturesVente", ["Read"]),
        ("JournalPreparation", ["Read"]),
        ("Services", ["Read", "Create", "Update"]),
        ("JournalCaisses", ["Read", "Create", "Ouvrir", "Fermer"]),
        ("RejetsChifa", ["Read", "Enregistrer", "Corriger"]),
        ("BordereauxJournal", ["Read"]),
        ("BeneficiairesJournal", ["Read"]),
        ("FacturesCmJournal", ["Read"]),
        ("ProjectionsChroniques", ["Read"]),
        ("EntreeFournisseurJournal", ["Read", "Create", "Update", "Delete"]),
        ("Avoirs", ["Read", "Create", "Update", "Delete"]),
        ("Echanges", ["Read", "Create", "Update", "Delete"]),
        ("RetourProduitsJournal", ["Read"]),
        ("RegularisationSetJournal", ["Read", "Create", "Update", "Delete"]),
        ("RemiseFinanciereJournal", ["Read", "Create", "Update", "Delete"]),
        ("AchatsClientJournal", ["Read", "Create", "Update", "Delete"]),
        ("Inventaires", ["Read", "Valider"]),
        ("Fournisseurs", ["Read", "Create", "Update"]),
        ("Reclamations", ["Read"]),
        ("PharmaciesPartenaires", ["Read"]),
        ("PrincipleProduits", ["Read"]),
        ("Medicaments", ["Read"]),
        ("PrincipleParapharmacie", ["Read", "Create"]),
        ("MedicamentCatalogue", ["Read"]),
        ("Lots", ["Read"]),
        ("LotsProchePeremption", ["Read"]),
        ("DCI", ["Read"]),
        ("IngredientPreparation", ["Read", "Create", "Update"]),
        ("Clients", ["Read", "Create", "Update", "Fusionner", "GererRelations"]),
        ("ClientsCredit", ["Read", "Verser", "Solder", "SolderCarte", "SolderFamille"]),
        ("Assistant", ["Read"]),
        ("TotauxEntrees", ["Read"]),
        ("TotauxSorties", ["Read"]),
    };

    /// <summary>
    /// Generic actions each discovered resource receives in the catalogue.
    /// </summary>
    private static readonly string[] Actions =
        { "Read", "Create", "Update", "Delete" };

    /// <summary>
    /// Resources that receive only a Read entry, whether or not a type declares them.
    /// </summary>
    private static readonly string[] DataResources =
        { "Marges", "RemiseFournisseur", "TotauxEntrees", "TotauxSorties" };

    /// <summary>
    /// Rights derived from a parent action on the same resource, as (resource, new action, parent
    /// action); used only for entries created in the current run.
    /// </summary>
    private static readonly (string Resource, string Action, string ActionParente)[] DroitsRepris =
    {
        ("EntreeFournisseurJournal", "ImporterFacture", "Create"),
        ("EntreeFournisseurJournal", "ModifierEcheance", "Create"),
    };

    /// <summary>
    /// These data resources are also screens, so their Read right is produced by both the screen
    /// actions and the DataResources list. The duplicate is collapsed before the keys are compared
    /// against the stored entries.
    /// </summary>
    private static readonly string[] DonneesDejaVisibles =
        { "TotauxEntrees", "TotauxSorties" };

    private static readonly IEqualityComparer<(string A, string B)> TupleComparerOrdinalIgnoreCase = new CleInsensible();

    /// <summary>
    /// Case-insensitive equality for string pairs; the hash lowercases both parts so pairs that are
    /// equal ignoring case hash alike, and null parts are allowed.
    /// </summary>
    private sealed class CleInsensible : IEqualityComparer<(string A, string B)>
    {
        public bool Equals((string A, string B) x, (string A, string B) y) =>
            string.Equals(x.A, y.A, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.B, y.B, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string A, string B) obj) =>
            HashCode.Combine(obj.A?.ToLowerInvariant(), obj.B?.ToLowerInvariant());
    }

    /// <summary>
    /// Turns wished rights into catalogue ids. Catalogue keys are indexed ignoring case, and a
    /// later duplicate key overwrites an earlier one. Each wished action is kept only if
    /// ScreenCapabilities.SupportedActions for its resource contains it and the pair exists in the
    /// catalogue. Example: ("Inventaires", ["Read", "Valider"]) with both actions supported and
    /// only Read stored as id 42 yields {42}.
    /// </summary>
    public static HashSet<int> Identifiants(
        IEnumerable<PermissionCatalogSet> catalogue, (string Resource, string[] Actions)[] souhaites)
    {
        var parCle = new Dictionary<(string, string), int>(TupleComparerOrdinalIgnoreCase);
        foreach (PermissionCatalogSet c in catalogue)
        {
            parCle[(c.Resource, c.Action)] = c.Id;
        }

        return souhaites
            .SelectMany(d => d.Actions
                .Where(ScreenCapabilities.SupportedActions(d.Resource).Contains)
                .Select(a => (d.Resource, a)))
            .Where(cle => parCle.ContainsKey(cle))
            .Select(cle => parCle[cle])
            .ToHashSet();
    }

    /// <summary>
    /// Writes granted rows without checking for existing ones; SeedAsync calls it right after
    /// creating the role, when that role has no rows yet.
    /// </summary>
    private static async Task AccorderAsync(
        DbContext db, int roleId, List<PermissionCatalogSet> catalogue, (string Resource, string[] Actions)[] souhaites)
    {
        HashSet<int> ids = Identifiants(catalogue, souhaites);
        if (ids.Count == 0)
        {
            return;
        }

        await db.Set<RolePermissionSet>().AddRangeAsync(
            ids.Select(id => new RolePermissionSet { RoleId = roleId, PermissionId = id, Granted = true }));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Resource names are trimmed and de-duplicated ignoring case, and attributes inherited from
    /// base types count; blank names are skipped, and a type whose attribute cannot be read is
    /// ignored.
    /// </summary>
    private static HashSet<string> DiscoverSecureResources()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Type type in SafeGetTypes(System.Reflection.Assembly.GetExecutingAssembly()))
        {
            try
            {
                string? name = type.GetCustomAttribute<SecureResourceAttribute>(inherit: true)?.ResourceName;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    set.Add(name.Trim());
                }
            }
            catch
            {
            }
        }

        return set;
    }

    /// <summary>
    /// When some types fail to load, the ones that did load are still returned; any other failure
    /// yields no types, which makes SeedAsync stop early.
    /// </summary>
    private static IEnumerable<Type> SafeGetTypes(System.Reflection.Assembly asm)
    {
        try
        {
            return asm.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t is not null).Cast<Type>();
        }
        catch
        {
            return Array.Empty<Type>();
        }
    }
}
