using Microsoft.EntityFrameworkCore;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Les lectures des tâches internes : la vue « mes tâches » de la fiche
/// employé (appli employé) ET celle des titulaires (gestion — ce que vous
/// avez de bloqué à trancher, tâches en retard, fil d'activité).
/// 
/// Aucune ne déclenche de règle : elles lisent. Chacune ouvre son propre
/// contexte d'un instant, et le nom est résolu en mémoire : les titulaires
/// ne sont pas des membres d'équipe.
/// </summary>
public partial class TachesLectures
{
    private readonly Func<AppDbContext> _db;

    public TachesLectures(Func<AppDbContext> db)
    {
        _db = db;
    }

    public TachesLectures() : this(() => new AppDbContext()) { }

    /// <summary>
    /// Sort key for a task line: AValider 0, Bloquee 1, EnCours 2, other claimed lines 3, lines
    /// still to take 4. APrendre is only tested once the three statuses have missed, so a task
    /// awaiting validation that nobody holds still ranks 0.
    /// </summary>
    private static int Rang(TacheLigne l) =>
        l.Statut == "AValider" ? 0
        : l.Statut == "Bloquee" ? 1
        : l.Statut == "EnCours" ? 2
        : l.APrendre ? 4
        : 3;

    /// <summary>
    /// Le nombre de pièces par tâche (photos, vocales) — une seule requête
    /// sur la base des médias, regroupée ensuite par tâche.
    /// </summary>
    private static async Task<Dictionary<Guid, List<(int Id, string Type)>>> PiecesParTacheAsync(
        IEnumerable<Guid> ids, CancellationToken ct)
    {
        // The ids are materialised once, so Contains in the query works on a list and an empty
        // input skips the media database entirely.
        var liste = ids.ToList();
        if (liste.Count == 0) return [];

        try
        {
            await using var media = new MediaDbContext();
            var pieces = await media.TachePieces.AsNoTracking()
                .Where(p => liste.Contains(p.TacheId))
                .Select(p => new { p.TacheId, p.Id, p.Type })
                .ToListAsync(ct);

            // Tasks that have no piece get no key here. Ligne reads a missing key as zero pieces.
            return pieces
                .GroupBy(p => p.TacheId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(p => (p.Id, p.Type)).ToList());
        }
        catch
        {
            // Les pièces manquent mais les tâches restent : une liste sans
            // compteur vaut mieux qu'une liste vide.
            return [];
        }
    }

    /// <summary>
    /// Le dernier événement Bloquee d'une tâche, humanisé : « Bloquée par
    /// X à 14 h 32 ».
    /// </summary>
    private static async Task<Dictionary<Guid, string>?> BlocagesAsync(
        AppDbContext db,
        List<Guid> ids,
        IReadOnlyDictionary<int, string> noms,
        CancellationToken ct)
    {
        if (ids.Count == 0) return [];

        var evenements = await db.TacheEvenements.AsNoTracking()
            .Where(e => e.Type == "Bloquee" && ids.Contains(e.TacheId))
            .Select(e => new
            {
                e.TacheId,
                e.Le,
                e.Auteur,
                e.EmployeSetId
            })
            .ToListAsync(ct);

        // Un employé qui a quitté ne figure plus dans noms : on va chercher
        // son nom à part pour ne pas retomber sur « Employé #N ».
        var inconnus = evenements
            .Where(e => e.EmployeSetId != null && !noms.ContainsKey(e.EmployeSetId!.Value))
            .Select(e => e.EmployeSetId!.Value)
            .ToList();
        // The extra lookup runs only when at least one event author is missing from noms. An event
        // without an employee never triggers it.
        var complement = inconnus.Count == 0
            ? new Dictionary<int, string>()
            : await EquipeTaches.NomsAsync(db, inconnus, ct);

        // A name found by the extra lookup wins. Every other author is resolved against the names
        // the caller passed in, and still falls back to « Employé #N » if neither holds it.
        string NomDe(string auteur, int? id) =>
            NomAuteur(auteur, id,
                id != null && complement.ContainsKey(id.Value) ? complement : noms);

        return evenements
            .GroupBy(e => e.TacheId)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // Only the latest Bloquee event counts, so a task blocked twice shows the most
                    // recent blocker and time. Two events with the same Le leave the choice to the
                    // order of the fetched rows.
                    var dernier = g.OrderByDescending(e => e.Le).First();
                    return BlocageTexte(NomDe(dernier.Auteur, dernier.EmployeSetId), dernier.Le);
                });
    }

    /// <summary>
    /// The relative date's "aujourd'hui " is turned into "à ", which gives « Bloquée par X à 14 h
    /// 32 » on the same day. Other days keep the relative date's own wording.
    /// </summary>
    internal static string BlocageTexte(string auteur, DateTime le)
        => $"Bloquée par {auteur} {TacheLigne.DateRelative(le).Replace("aujourd'hui ", "à ")}";

    /// <summary>
    /// Les pièces d'une tâche (métadonnées, sans les octets) — dans l'ordre
    /// d'arrivée.
    /// </summary>
    public async Task<List<PieceLigne>> PiecesAsync(Guid tacheId, CancellationToken ct = default)
    {
        try
        {
            await using var media = new MediaDbContext();
            return await media.TachePieces.AsNoTracking()
                .Where(p => p.TacheId == tacheId)
                .OrderBy(p => p.CreeLe)
                .Select(p => new PieceLigne
                {
                    Id = p.Id,
                    Type = p.Type,
                    CreeLe = p.CreeLe,
                    DureeSecondes = p.DureeSecondes
                })
                .ToListAsync(ct);
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Les tâches rappelées depuis une date : les lignes des rappels, sans
    /// leur marque de nouveauté.
    /// </summary>
    public async Task<List<TacheLigne>> RelancesDepuisAsync(
        int? employeId, DateTime depuis, CancellationToken ct = default)
        => [.. (await RappelsDepuisAsync(employeId, depuis, ct)).Select(r => r.Ligne)];

    /// <summary>
    /// Le bandeau de retour d'absence : les tâches actives touchées depuis
    /// la date donnée, en marquant les nouvelles, dans l'ordre de la vue.
    /// </summary>
    public async Task<List<RappelTache>> RappelsDepuisAsync(
        int? employeId, DateTime depuis, CancellationToken ct = default)
    {
        await using var db = _db();
        // With no employee, moi is 0, but that branch filters on the Auteur instead, so 0 is never
        // compared to EmployeSetId.
        var moi = employeId ?? 0;

        // Les événements depuis la date qui font rappel : une relance, une
        // tâche qui me revient, une consigne. Ses propres actions (moi)
        // n'appellent personne ; sans employé, on écarte celles du titulaire.
        var evenements = await db.TacheEvenements.AsNoTracking()
            .Where(e => e.Le > depuis)
            .Where(e => employeId == null
                        ? e.Auteur != "Titulaire"
                        : e.EmployeSetId == null || e.EmployeSetId != moi)
            .Where(e => e.Type == "Relancee" || e.Type == "OuverteEquipe"
                        || e.Type == "Creee" || e.Type == "Affectee"
                        || e.Type == "Reaffectee" || e.Type == "Refusee"
                        || e.Type == "Commentaire" || e.Type == "Bloquee"
                        || e.Type == "DeclareeFaite")
            .Select(e => new { e.TacheId, e.Type })
            .ToListAsync(ct);

        // No qualifying event means no reminder, and the task view is not read at all.
        if (evenements.Count == 0) return [];

        // Les nouvelles : créées, affectées, réaffectées ou ouvertes à
        // l'équipe depuis qu'on est parti.
        var nouvelles = evenements
            .Where(e => e.Type is "Creee" or "Affectee" or "Reaffectee" or "OuverteEquipe")
            .Select(e => e.TacheId).ToHashSet();

        // The set holds every task touched by one of the kept events. A task touched only by its
        // own holder, or only by event types outside the list, never shows up.
        var set = evenements.Select(e => e.TacheId).ToHashSet();

        // Les actives de l'employé, dans l'ordre de sa vue.
        var mesTaches = await MesTachesAsync(employeId, ct);

        return mesTaches
            .Where(t => set.Contains(t.Id))
            .Select(t => new RappelTache { Ligne = t, Nouvelle = nouvelles.Contains(t.Id) })
            .ToList();
    }

    /// <summary>
    /// Le détail d'une tâche : le fil d'activité, et les pièces pour le
    /// lecteur (les octets arrivent à la demande, pas dans la ligne).
    /// </summary>
    public async Task<TacheDetail?> DetailAsync(Guid id, CancellationToken ct = default)
    {
        // These are declared outside the using block so that the name resolution and the building
        // of the result can run after the context is disposed.
        TacheSet? tache;
        List<Infrastructure.Media.TachePieceSet> pieces;
        List<TacheEvenementSet> evenements;
        Dictionary<int, string> noms;

        await using (var db = _db())
        {
            tache = await db.Taches.AsNoTracking()
                .Include(x => x.Etapes)
                .FirstOrDefaultAsync(x => x.Id == id, ct);
            // An unknown id returns null before the events or the media database are read.
            if (tache == null) return null;

            evenements = await db.TacheEvenements.AsNoTracking()
                .Where(e => e.TacheId == id)
                .OrderBy(e => e.Le).ThenBy(e => e.Id)
                .ToListAsync(ct);

            // A failing media database leaves the detail without pieces instead of failing the
            // whole task detail.
            try
            {
                await using var media = new MediaDbContext();
                pieces = await media.TachePieces.AsNoTracking()
                    .Where(p => p.TacheId == id)
                    .Select(p => new Infrastructure.Media.TachePieceSet
                    {
                        Id = p.Id,
                        Type = p.Type,
                        CreeLe = p.CreeLe,
                        DureeSecondes = p.DureeSecondes,
                        EmployeSetId = p.EmployeSetId
                    })
                    .ToListAsync(ct);
            }
            catch
            {
                pieces = [];
            }

            // The ids gather event authors, whoever ticked a step and piece authors, and they may
            // repeat. The ids go to NomsAsync unchanged, so any deduplication is left to it.
            var ids = evenements.Where(e => e.EmployeSetId != null)
                .Select(e => e.EmployeSetId!.Value)
                .Concat(tache.Etapes.Where(e => e.CocheeParEmployeId != null)
                    .Select(e => e.CocheeParEmployeId!.Value))
                .Concat(pieces.Where(p => p.EmployeSetId != null)
                    .Select(p => p.EmployeSetId!.Value));
            // Un événement peut être signé d'un auteur qui n'est plus membre
            // (l'employé a quitté) : on retrouve le nom en base plutôt que de
            // retomber sur « Employé #N » en plein milieu du fil.
            if (tache.EmployeSetId != null) ids = ids.Append(tache.EmployeSetId.Value);
            if (tache.CreeParEmployeId != null) ids = ids.Append(tache.CreeParEmployeId.Value);
            // The name lookup covers the holder and the creator as well, because Ligne uses both
            // for EmployeNom and for « Consigne de X ».
            noms = await EquipeTaches.NomsAsync(db, ids, ct);
        }

        // La date de blocage (le dernier événement Bloquee), pour le
        // sous-titre de la carte : « Bloquée par X à Y ».
        var dernierBlocage = evenements
            .Where(e => e.Type == "Bloquee")
            .OrderByDescending(e => e.Le)
            .FirstOrDefault();
        // The blocage dictionary stays null when there is no Bloquee event. Ligne shows
        // BlocageInfo only for a task with status Bloquee, so a task that was blocked and then
        // unblocked gets no subtitle.
        var blocages = dernierBlocage == null
            ? null
            : new Dictionary<Guid, string>
            {
                [id] = BlocageTexte(
                    NomAuteur(dernierBlocage.Auteur, dernierBlocage.EmployeSetId, noms),
                    dernierBlocage.Le)
            };

        return new TacheDetail
        {
            Tache = Ligne(tache, noms, DateTime.Now, null, pieces: new Dictionary<Guid, List<(int Id, string Type)>>
            {
                [id] = pieces
                    .Select(p => ValueTuple.Create(p.Id, p.Type))
                    .ToList()
            }, blocages: blocages),
            Etapes = [.. tache.Etapes.OrderBy(e => e.Ordre)
                .Select(e => new EtapeLigne
                {
                    Id = e.Id,
                    Ordre = e.Ordre,
                    Libelle = e.Libelle,
                    CocheeLe = e.CocheeLe,
                    CocheePar = e.CocheeLe == null
                        ? null
                        : NomAuteur(e.CocheeParEmployeId == null ? "Titulaire" : "Employe",
                            e.CocheeParEmployeId, noms)
                })],
            Historique = [.. evenements.Select(e => Evenement(e, noms, null))],
            // Les octets ne suivent pas : ils passent par la lecture dédiée,
            // un par un, au moment de l'ouvrir.
            Pieces = [.. pieces.OrderBy(p => p.CreeLe)
                .Select(p => new PieceLigne
                {
                    Id = p.Id,
                    Type = p.Type,
                    CreeLe = p.CreeLe,
                    DureeSecondes = p.DureeSecondes,
                    Auteur = NomAuteur(p.EmployeSetId == null ? "Titulaire" : "Employe",
                        p.EmployeSetId, noms)
                })]
        };
    }

    /// <summary>Le média d'une pièce : ses octets, son type de contenu et son type.</summary>
    public async Task<(byte[] Contenu, string ContentType, string Type)?> PieceAsync(
        int pieceId, CancellationToken ct = default)
    {
        await using var media = new MediaDbContext();
        var p = await media.TachePieces.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == pieceId, ct);
        // When the stored content type is null, the media goes out as application/octet-stream.
        return p == null ? null : (p.Contenu, p.ContentType ?? "application/octet-stream", p.Type);
    }

    /// <summary>
    /// Le fil d'activité : les événements des tâches depuis une date, le
    /// plus récent d'abord, au plus <paramref name="max"/>.
    /// </summary>
    public async Task<List<EvenementLigne>> FilActiviteAsync(
        DateTime depuis, int max = 60, CancellationToken ct = default)
    {
        await using var db = _db();

        // Vue est du bruit pur : on l'écarte du fil.
        var evenements = await db.TacheEvenements.AsNoTracking()
            .Where(e => e.Le > depuis && e.Type != "Vue")
            .OrderByDescending(e => e.Le).ThenByDescending(e => e.Id)
            .Take(max)
            .ToListAsync(ct);

        // When the list is empty, the titles and names are never queried.
        if (evenements.Count == 0) return [];

        var tacheIds = evenements.Select(e => e.TacheId).Distinct().ToList();
        var titres = await db.Taches.AsNoTracking()
            .Where(t => tacheIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Titre, ct);

        var noms = await EquipeTaches.NomsAsync(db, evenements
            .Where(e => e.EmployeSetId != null)
            .Select(e => e.EmployeSetId!.Value), ct);

        return [.. evenements.Select(e => new EvenementLigne
        {
            Id = e.Id,
            Le = e.Le,
            Type = e.Type,
            Texte = e.Texte,
            Auteur = NomAuteur(e.Auteur, e.EmployeSetId, noms),
            TacheId = e.TacheId,
            TacheTitre = titres.TryGetValue(e.TacheId, out var t) ? t : null
        })];
    }

    /// <summary>Les règles de routage des tâches.</summary>
    public async Task<List<TacheRoutageSet>> RoutagesAsync(CancellationToken ct = default)
    {
        await using var db = _db();
        return await db.TachesRoutage.AsNoTracking().ToListAsync(ct);
    }

    /// <summary>Les tâches récurrentes, triées par heure.</summary>
    public async Task<List<TacheRecurrenteSet>> RecurrentesAsync(CancellationToken ct = default)
    {
        await using var db = _db();
        return await db.TachesRecurrentes.AsNoTracking()
            .OrderBy(r => r.Heure).ToListAsync(ct);
    }

    // ==================== Résolution des noms ====================

    internal static TacheLigne Ligne(
        TacheSet t,
        IReadOnlyDictionary<int, string> noms,
        DateTime maintenant,
        int? pourEmploye,
        IReadOnlyDictionary<Guid, List<(int Id, string Type)>>? pieces = null,
        IReadOnlyDictionary<Guid, string>? blocages = null)
    {
        var type = TypesTaches.Trouver(t.Type);
        var dest = DestinataireTache.Lire(t.Destinataire);
        var total = t.Etapes?.Count ?? 0;
        var cochees = t.Etapes?.Count(e => e.CocheeLe != null) ?? 0;

        // The holder with no known name is shown as « Employé #N ». Once set, this name also
        // replaces the recipient label.
        string? employeNom = t.EmployeSetId is int id
            ? (noms.TryGetValue(id, out var n) ? n : $"Employé #{id}")
            : null;

        var piecesDeLaTache = pieces != null && pieces.TryGetValue(t.Id, out var list)
            ? list
            : [];

        return new TacheLigne
        {
            Id = t.Id,
            Type = t.Type,
            // Une consigne libre a pour libellé celui de son auteur :
            // « Consigne de X », ou « Consigne du titulaire »
            TypeLibelle = type.Code == "Manuelle"
                ? (t.CreeParEmployeId is int auteur
                    ? $"Consigne de {(noms.TryGetValue(auteur, out var nom) ? nom : $"l'employé #{auteur}")}"
                    : "Consigne du titulaire")
                : type.Libelle,
            Icone = type.Icone,
            // Une tâche bloquée dit par qui et quand elle l'a été.
            BlocageInfo = t.Statut == "Bloquee" && blocages != null
                        && blocages.TryGetValue(t.Id, out var texte)
                ? texte
                : null,
            PiecesPhoto = piecesDeLaTache.Count(p => p.Type == "Photo"),
            PiecesVocales = piecesDeLaTache.Count(p => p.Type == "NoteVocale"),
            // Les photos : la liste de leurs identifiants, en plus du compteur
            PhotoIds = [.. piecesDeLaTache.Where(p => p.Type == "Photo").Select(p => p.Id)],
            Titre = t.Titre,
            Consigne = t.Consigne,
            Statut = t.Statut,
            Priorite = t.Priorite,
            Origine = t.Origine,
            CreeLe = t.CreeLe,
            ProgrammeeLe = t.ProgrammeeLe,
            Echeance = t.Echeance,
            TermineeLe = t.TermineeLe,
            EnRetard = AvancementTache.EstEnRetard(t, maintenant),
            Programmee = t.ProgrammeeLe > maintenant,
            Avancement = AvancementTache.Pourcentage(t, total, cochees),
            EtapesTotal = total,
            EtapesCochees = cochees,
            APrendre = pourEmploye is int moi && t.EmployeSetId == null,
            Destinataire = t.Destinataire,
            DestinataireLibelle = employeNom ?? LibelleDestinataire(dest),
            EmployeSetId = t.EmployeSetId,
            CreeParEmployeId = t.CreeParEmployeId,
            EmployeNom = employeNom,
            AffectationFerme = t.AffectationFerme,
            ValidationAdmin = t.ValidationAdmin,
            PreuveExigee = t.PreuveExigee,
            MotifBlocage = t.MotifBlocage,
            DernierMotifRefus = t.DernierMotifRefus,
            NbRefus = t.NbRefus,
            NiveauRelance = t.NiveauRelance,
            DerniereRelance = t.DerniereRelance,
            FermeeParLaBase = t.FermeeParLaBase,
            // La fermeture automatique ne vaut que pour les tâches nées d'une règle
            FermetureAuto = type.FermetureAuto && t.Origine == "Regle",
            ObjetType = t.ObjetType,
            ObjetId = t.ObjetId,
            CompteurInitial = t.CompteurInitial,
            CompteurRestant = t.CompteurRestant,
            UniteCompteur = t.UniteCompteur,
            Etapes = (t.Etapes ?? [])
                .OrderBy(x => x.Ordre)
                .Select(x => new EtapeLigne
                {
                    Id = x.Id,
                    Ordre = x.Ordre,
                    Libelle = x.Libelle,
                    CocheeLe = x.CocheeLe
                })
                .ToList()
        };
    }

    public static string LibelleDestinataire(DestinataireTache d) => d.Genre switch
    {
        GenreDestinataire.Titulaire => "Titulaire",
        GenreDestinataire.Role => "Rôle",
        GenreDestinataire.Employe => $"Employé #{d.Id}",
        _ => "Équipe"
    };

    private static EvenementLigne Evenement(
        TacheEvenementSet e,
        IReadOnlyDictionary<int, string> noms,
        string? titre)
        => new()
        {
            Id = e.Id,
            TacheId = e.TacheId,
            TacheTitre = titre,
            Le = e.Le,
            Type = e.Type,
            Texte = e.Texte,
            Auteur = NomAuteur(e.Auteur, e.EmployeSetId, noms)
        };

    /// <summary>
    /// Any author value that is not listed, and an "Employe" with no id, both fall to « Titulaire
    /// ».
    /// </summary>
    private static string NomAuteur(
        string auteur, int? employeId, IReadOnlyDictionary<int, string> noms) =>
        auteur switch
        {
            "Employe" when employeId is int id =>
                noms.TryGetValue(id, out var n) ? n : $"Employé #{id}",
            "Moteur" => "DalvoNo",
            "IA" => "Assistant",
            _ => "Titulaire"
        };
}
