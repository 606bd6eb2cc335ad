using Microsoft.EntityFrameworkCore;
using GarreDex.Core;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Majoration;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Stock.LigneEntrees;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalvoNo.Modules.CHIFA
{
    /// <summary>
    /// Repository spécialisé pour les Médicaments CHIFA avec méthodes métier
    /// </summary>
    public class ChifaMedicamentRepository : Repository<Medicament>
    {
        public ChifaMedicamentRepository(Func<ChifaOfficineContext> dbContextFactory)
            : base(dbContextFactory)
        {
        }

        /// <summary>
        /// Retourne la liste DISTINCT des formes de posologie disponibles
        /// </summary>
        /// <returns>Liste des formes de posologie</returns>
        public async Task<List<string>> GetFormesPosologieAsync()
        {
            using var context = _dbContextFactory();

            var formes = await context.Set<TypePosologie>()
                .Select(t => t.Libelle)
                .OrderBy(l => l)
                .ToListAsync();

            return formes;
        }

        /// <summary>
        /// Résout une forme de posologie issue d'une source hétérogène (DetailFact,
        /// TypePosologie, Forme) vers la forme canonique DETAILFACT.TYPEPOSOLOGIE.
        ///
        /// Stratégie en 3 temps (voir FormePosologieCorrespondance) :
        ///   1. MAPPING_FORME_CHIFA  (forme formulaire → forme DETAILFACT)
        ///   2. synonymes sémantiques
        ///   3. tolérance "la forme DETAILFACT commence par la valeur source"
        ///
        /// Si l'on reste avec une valeur encore inconnue, on la retourne inchangée :
        /// l'export échouera alors dans la validation CNAS avec un contrôle explicite,
        /// ce qui reste préférable à une valeur inventée qui retournerait un G100.
        /// </summary>
        /// <param name="forme">Forme posologique source (peut être null/vide)</param>
        /// <returns>Forme canonique DETAILFACT, ou la valeur d'origine si non résolue</returns>
        public async Task<string> ResoudreFormePosologieAsync(string forme)
        {
            // A blank input gives null, not the input, so callers that use "?? posologie" keep
            // their own value.
            if (string.IsNullOrWhiteSpace(forme))
                return null;

            try
            {
                using var context = _dbContextFactory();

                var libelles = await context.Set<TypePosologie>()
                    .Select(t => t.Libelle)
                    .ToListAsync();

                return FormePosologieCorrespondance.Resoudre(forme, libelles);
            }
            catch
            {
                return forme;
            }
        }

        /// <summary>
        /// Récupère la forme de posologie par défaut pour un médicament
        /// Ordre de priorité:
        ///  1. Forme.Posologie (forme du médicament dans la base)
        ///  2. ChifaOfficine_DetailFact.Posologie (historique vente pour ce produit)
        /// </summary>
        /// <param name="codeCnas">Code CNAS du médicament</param>
        /// <returns>Forme de posologie par défaut, ou null si aucune trouvée</returns>
        public async Task<string?> GetPosologieFormeParDefautAsync(string? codeCnas)
        {
            if (string.IsNullOrEmpty(codeCnas))
                return null;

            try
            {
                // The null-forgiving operator is justified here because the IsNullOrEmpty guard
                // above has already excluded null.
                return await LireFormeParDefautAsync(codeCnas!);
            }
            catch
            {
                return null;
            }
        }

        private async Task<string?> LireFormeParDefautAsync(string codeCnas)
        {
            using var context = _dbContextFactory();

            // Étape 1: chercher d'abord avec Forme.Posologie du médicament
            var posologie = await context.Set<Medicament>()
                .Where(m => m.NumEnr == codeCnas)
                .Select(m => m.Forme.Posologie)
                .FirstOrDefaultAsync();

            // When a form is found it is resolved directly, and the sales history is not consulted
            // at all.
            if (!string.IsNullOrEmpty(posologie))
                return await ResoudreFormePosologieAsync(posologie) ?? posologie;

            // Étape 2: chercher dans l'historique des ventes
            return await GetFormePosologieHistoriqueAsync(context, codeCnas);
        }

        /// <summary>
        /// Cherche la forme de posologie la plus fréquente dans l'historique des ventes
        /// pour un médicament donné (parmi les 30 dernières lignes seulement)
        /// </summary>
        private async Task<string?> GetFormePosologieHistoriqueAsync(DbContext context, string codeCnas)
        {
            List<string> posologies;
            try
            {
                // The Take(30) is applied after sorting by invoice date in descending order, so
                // only the 30 most recent lines with a non-null posology take part in the vote.
                posologies = await context.Set<DetailFact>()
                    .Join(context.Set<Facture>(),
                          d => d.NumFact,
                          f => f.NumFact,
                          (d, f) => new { d, f })
                    .Where(x => x.d.NumEnr == codeCnas &&
                                x.d.Posologie != null)
                    .OrderByDescending(x => x.f.DateFact)
                    .Select(x => x.d.Posologie!)
                    .Take(30)
                    .ToListAsync();
            }
            catch
            {
                return null;
            }

            var formeHistorique = PosologieHistoriqueChifa.FormeLaPlusEmployee(posologies);

            if (string.IsNullOrEmpty(formeHistorique))
                return null;

            // L'historique fournit ~toujours du vocabulaire d'affichage
            // (« INJECTABLE », « COMPRIME BUCCO DISPERSIBLE ») que CHIFA ne
            // reconnaît pas : on le résout contre les vraies formes.
            return await ResoudreFormePosologieAsync(formeHistorique) ?? formeHistorique;
        }

        /// <summary>
        /// Retourne, en une seule requête, les données "Données CHIFA" (TarifRef,
        /// Pays, Generic, Medic, Remboursable) de tous les médicaments CHIFA
        /// correspondants aux codes CNAS passés — au lieu d'un accès linéaire LINQ
        /// en mémoire par ligne d'affichage.
        ///
        /// Les codes NumEnr sont soumis tel quel (IN), sans Trim() sur la
        /// colonne, pour conserver l'index sur NumEnr.
        /// </summary>
        /// <param name="codesCnas">NumEnr des lignes de liste visibles</param>
        public async Task<Dictionary<string, DonneesChifaMedicament>> GetDonneesChifaParCodeCnasAsync(
            IEnumerable<string> codesCnas,
            System.Threading.CancellationToken ct = default)
        {
            // Null or blank codes are dropped and duplicates are removed. An empty list returns
            // early, without opening a database context.
            var codes = codesCnas?.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
            if (codes == null || codes.Count == 0)
                return new Dictionary<string, DonneesChifaMedicament>();

            using var context = _dbContextFactory();

            // ToDictionaryAsync throws on a duplicate key, so this relies on NumEnr being unique
            // among the selected rows. The returned keys are the NumEnr values as stored, not the
            // caller's strings.
            return await context.Set<Medicament>().AsNoTracking()
                .Where(m => codes.Contains(m.NumEnr))
                .Select(m => new
                {
                    m.NumEnr,
                    m.TarifRef,
                    m.Pays,
                    m.Generic,
                    m.Medic,
                    m.Remboursable
                })
                .ToDictionaryAsync(
                    m => m.NumEnr,
                    m => new DonneesChifaMedicament(
                        m.TarifRef ?? 0m,
                        m.Pays == "213",
                        m.Generic?.ToString(),
                        m.Medic != 'N',
                        m.Remboursable == 'O'),
                    ct);
        }

        /// <summary>
        /// Fiches tarifaires CHIFA complètes pour l'analyse de la grille tarifaire,
        /// indexées par NumEnr : c'est lui qui identifie le prix à appliquer à une
        /// facture FDTA (type d'acte 11, réf. = NumEnr).
        /// </summary>
        /// <summary>Lignes des factures CHIFA depuis une date, et la DCI de chaque code délivré (graphe de co-prescription).</summary>
        public async Task<(List<Majoration.LigneFactureChifa> Lignes, Dictionary<string, string> Dci)> GetLignesFacturesPourGrapheAsync(DateTime depuis)
        {
            using var context = _dbContextFactory();
            var lignes = await context.Set<DetailFact>().AsNoTracking()
                .Where(d => d.NumFactNavigation.DateFact >= depuis)
                .Select(d => new Majoration.LigneFactureChifa(d.NumFact, d.NumFactNavigation.NumAssure, d.NumFactNavigation.RangAd,
                    d.NumFactNavigation.DateFact!.Value, d.NumEnr))
                .ToListAsync();
            var codes = lignes.Select(l => l.CodeCnas).Distinct().ToList();
            var dci = await context.Set<Medicament>().AsNoTracking().Where(m => codes.Contains(m.NumEnr))
                .Select(m => new { m.NumEnr, m.NomDci }).ToListAsync();
            return (lignes, dci.GroupBy(m => m.NumEnr.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().NomDci, StringComparer.OrdinalIgnoreCase));
        }

        public async Task<Dictionary<string, FicheChifaTarifaire>> GetFichesTarifairesAsync(
            IEnumerable<string> codesCnas,
            System.Threading.CancellationToken ct = default)
        {
            // Unlike GetDonneesChifaParCodeCnasAsync, the codes are trimmed before the IN query. A
            // NumEnr stored with padding spaces therefore never matches here.
            var codes = codesCnas?.Where(c => !string.IsNullOrWhiteSpace(c))
                                  .Select(c => c.Trim())
                                  .Distinct()
                                  .ToList();
            if (codes == null || codes.Count == 0)
                return new Dictionary<string, FicheChifaTarifaire>();

            using var context = _dbContextFactory();

            var lignes = await context.Set<Medicament>().AsNoTracking()
                .Where(m => codes.Contains(m.NumEnr))
                .Select(m => new
                {
                    m.NumEnr,
                    m.NomDci,
                    m.Dosage,
                    m.CodeForme,
                    m.TarifRef,
                    m.Pays,
                    m.Remboursable
                })
                .ToListAsync(ct);

            // NumEnr is trimmed and compared case-insensitively here, while the query above
            // matched the trimmed codes exactly. When several rows collapse onto the same key,
            // only the first one returned is kept, and the database gives no defined order for
            // that choice.
            return lignes
                .GroupBy(m => m.NumEnr.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g =>
                    {
                        var m = g.First();
                        return new FicheChifaTarifaire(
                            g.Key,
                            m.NomDci,
                            m.Dosage,
                            m.CodeForme,
                            m.TarifRef ?? 0m,
                            m.Pays == "213",
                            m.Remboursable == 'O');
                    },
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Codes CNAS génériques remboursables (Generic="G", même DCI/dosage/forme)
        /// des codes princeps (Generic="P") donnés, dédoublonnés.
        /// </summary>
        public async Task<Dictionary<string, IReadOnlyList<string>>> GetEquivalentsGeneriquesAsync(
            IEnumerable<string> codesCnas,
            System.Threading.CancellationToken ct = default)
        {
            var codes = codesCnas?.Where(c => !string.IsNullOrWhiteSpace(c))
                                  .Distinct()
                                  .ToList();
            var resultat = new Dictionary<string, IReadOnlyList<string>>();
            if (codes == null || codes.Count == 0)
                return resultat;

            using var context = _dbContextFactory();

            // The nullable int casts compare the char column by its code, which keeps the filter
            // translatable to SQL. A null Generic never matches 'P'.
            var references = await context.Set<Medicament>().AsNoTracking()
                .Where(m => codes.Contains(m.NumEnr)
                         && m.NomDci != null && m.NomDci != ""
                         && (int?)m.Generic == (int?)'P')
                .Select(m => new { m.NumEnr, m.NomDci, m.Dosage, m.CodeForme, m.Conditionnement })
                .ToListAsync(ct);

            if (references.Count == 0)
                return resultat;

            var dcis = references.Select(r => r.NomDci).ToHashSet();

            // This loads every reimbursable generic with a DCI, across the whole table, and only
            // then filters by the wanted DCIs in memory. The cost grows with the size of the
            // reference table, not with the number of codes asked for.
            var candidats = await context.Set<Medicament>().AsNoTracking()
                .Where(m => (int?)m.Generic == (int?)'G'
                         && (int?)m.Remboursable == (int?)'O'
                         && m.NomDci != null && m.NomDci != "")
                .Select(m => new { m.NumEnr, m.NomDci, m.Dosage, m.CodeForme, m.Conditionnement })
                .ToListAsync(ct);

            var candidatsParDci = candidats.Where(g => dcis.Contains(g.NomDci)).ToList();
            if (candidatsParDci.Count == 0)
                return resultat;

            var parDci = candidatsParDci.ToLookup(g => g.NomDci);

            foreach (var p in references)
            {
                // DCI, dosage and form are compared exactly and case-sensitively, and
                // Conditionnement is not compared. A null dosage matches only another null dosage.
                var equivalents = parDci[p.NomDci]
                    .Where(g => g.Dosage == p.Dosage
                             && g.CodeForme == p.CodeForme
                             && g.NumEnr != p.NumEnr)
                    .Select(g => g.NumEnr)
                    .Distinct()
                    .ToList();

                // Princeps codes without any equivalent are left out of the dictionary rather than
                // mapped to an empty list, so callers must test for a missing key.
                if (equivalents.Count > 0)
                    resultat[p.NumEnr] = equivalents;
            }

            return resultat;
        }

        /// <summary>
        /// Deux codes CNAS sont-ils homonymes (même libellé CHIFA) ? Faux si l'un des
        /// deux n'est pas référencé.
        /// </summary>
        public async Task<bool> SontHomonymesAsync(string codeA, string codeB)
        {
            // Identical codes are not treated as homonyms of each other.
            if (string.IsNullOrEmpty(codeA) || string.IsNullOrEmpty(codeB) || codeA == codeB)
                return false;

            try
            {
                using var context = _dbContextFactory();

                var lignes = await context.Set<Medicament>()
                    .Where(m => (m.NumEnr == codeA || m.NumEnr == codeB))
                    .Select(m => new { m.NomCom, m.Dosage, m.Conditionnement })
                    .ToListAsync();

                // Anything other than exactly two rows gives false. This covers a missing code,
                // and also a duplicated NumEnr that returns three or more rows.
                if (lignes.Count != 2)
                    return false;

                return string.Equals(
                    CodeRetenuParChifa.Libelle(lignes[0].NomCom, lignes[0].Dosage, lignes[0].Conditionnement)?.Trim(),
                    CodeRetenuParChifa.Libelle(lignes[1].NomCom, lignes[1].Dosage, lignes[1].Conditionnement)?.Trim(),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // ==================== MÉTHODES POUR L'AFFICHAGE DE RECHERCHE CHIFA ====================
        /// <summary>
        /// Retourne l'objet Lot qui re présente les médicaments sortis. A partire d'une objet LigneSortie 
        /// </summary>
        /// <param name="ligneSortieSets"></param>
        /// <returns></returns>
        public async Task<IEnumerable<LotChifa>> GetLotsChifaFromLigneSortiesAsync(
             IEnumerable<LigneSortieChifaSet> ligneSortieSets)
        {
            using var context = _dbContextFactory();

            // Récupérer les codes CNAS uniques
            var codesCnas = ligneSortieSets
                .Select(ls => ls.CodeCNAS)
                .Distinct()
                .ToList();

            // Charger les médicaments en une seule requête avec AsNoTracking
            var medicamentsTemp = await context.Set<Medicament>()
                .Where(m => m.NumEnr != null && codesCnas.Contains(m.NumEnr))
                .AsNoTracking()
                .ToListAsync();

            // The join, projection and grouping are deferred LINQ to Objects over the caller's
            // sequence and the already loaded medicaments; they run only when the result is
            // enumerated, after this method has returned and the context has been disposed. A
            // caller that enumerates twice re-runs the grouping each time.
            var results = ligneSortieSets
                .GroupJoin(medicamentsTemp,
                    ls => ls.CodeCNAS,
                    m_temp => m_temp.NumEnr,
                    (ls, gj) => new { ls, gj })
                .SelectMany(
                    a => a.gj.DefaultIfEmpty(),
                    (a, m) => new
                    {
                        CodeCNAS = a.ls.CodeCNAS,
                        NomMedicament = m == null ? a.ls.CodeCNAS : CodeRetenuParChifa.Libelle(m.NomCom, m.Dosage, m.Conditionnement),
                        PrixVente = a.ls.PrixVente,
                        Duree = a.ls.Duree,
                        NbrUnite = a.ls.NbrUnite,
                        Forme = a.ls.Forme,
                        NbrFrequencePrise = a.ls.NbrFrequencePrise,
                        FrequencePrise = a.ls.FrequencePrise,
                        IsMedic = m == null ? false : m.Medic != 'N',
                        TarifRef = m?.TarifRef,
                        IsLocal = m == null ? false : m.Pays == "213",
                        IsSubstitue = a.ls.IsSubstitue,
                        NumEnrPrescrit = a.ls.NumEnrPrescrit,
                        LigneSortie = a.ls
                    })
                .GroupBy(x => new
                {
                    x.CodeCNAS,
                    x.NomMedicament,
                    x.PrixVente,
                    x.Duree,
                    x.NbrUnite,
                    x.Forme,
                    x.NbrFrequencePrise,
                    x.FrequencePrise,
                    x.IsMedic,
                    x.TarifRef,
                    x.IsLocal,
                    x.IsSubstitue,
                    x.NumEnrPrescrit

                })
                .Select(g => new LotChifa
                {
                    CodeCnas = g.Key.CodeCNAS,
                    NomMedicament = g.Key.NomMedicament,
                    Prix = g.Key.PrixVente,
                    Qte = (int)g.Sum(x => x.LigneSortie.Qte),
                    QteRemboursee = (int)g.Sum(x => x.LigneSortie.QteRemboursee),
                    Duree = g.Key.Duree,
                    NombreUniteMedicament = g.Key.NbrUnite,
                    Forme = g.Key.Forme,
                    FrequenceDePrises = g.Key.NbrFrequencePrise,
                    CycleDePrise = g.Key.FrequencePrise,
                    IsMedic = g.Key.IsMedic,
                    TarifRef = g.Key.TarifRef ?? 0,
                    IsLocal = g.Key.IsLocal,
                    IsSubstitue = g.Key.IsSubstitue,
                    NumEnrPrescrit = g.Key.NumEnrPrescrit
                    
                });

            return results;
        }

        /// <summary>
        /// Méthode allégée pour les factures Sortie avec seulement quantités
        /// </summary>
        public async Task<IEnumerable<LotChifa>> GetLotsChifaFromLigneStockDtoAsync(
    IEnumerable<LigneStockDto> ligneSortieSets)
        {
            using var context = _dbContextFactory();

            // Récupérer les codes CNAS uniques
            var codesCnas = ligneSortieSets
                .Select(ls => ls.CodeCNAS)
                .Distinct()
                .ToList();

            // Charger les médicaments en une seule requête avec AsNoTracking
            var medicamentsTemp = await context.Set<Medicament>()
                .Where(m => m.NumEnr != null && codesCnas.Contains(m.NumEnr))
                .AsNoTracking()
                .ToListAsync();

            // This follows the same deferred and untrimmed-match rules as
            // GetLotsChifaFromLigneSortiesAsync. QteRemboursee and the tariff fields are left at
            // their defaults here.
            var results = ligneSortieSets
                .GroupJoin(medicamentsTemp,
                    ls => ls.CodeCNAS,
                    m_temp => m_temp.NumEnr,
                    (ls, gj) => new { ls, gj })
                .SelectMany(
                    a => a.gj.DefaultIfEmpty(),
                    (a, m) => new
                    {
                        CodeCNAS = a.ls.CodeCNAS,
                        NomMedicament = m == null ? a.ls.CodeCNAS : CodeRetenuParChifa.Libelle(m.NomCom, m.Dosage, m.Conditionnement),
                        PrixVente = a.ls.PrixVente,
                        Duree = a.ls.Duree,
                        NbrUnite = a.ls.NbrUnite,
                        Forme = a.ls.Forme,
                        NbrFrequencePrise = a.ls.NbrFrequencePrise,
                        FrequencePrise = a.ls.FrequencePrise,
                        LigneSortie = a.ls
                    })
                .GroupBy(x => new
                {
                    x.CodeCNAS,
                    x.NomMedicament,
                    x.PrixVente,
                    x.Duree,
                    x.NbrUnite,
                    x.Forme,
                    x.NbrFrequencePrise,
                    x.FrequencePrise,

                })
                .Select(g => new LotChifa
                {
                    CodeCnas = g.Key.CodeCNAS,
                    NomMedicament = g.Key.NomMedicament,
                    Prix = g.Key.PrixVente,
                    Qte = (int)g.Sum(x => x.LigneSortie.Qte),
                    Duree = g.Key.Duree,
                    NombreUniteMedicament = g.Key.NbrUnite,
                    Forme = g.Key.Forme,
                    FrequenceDePrises = g.Key.NbrFrequencePrise,
                    CycleDePrise = g.Key.FrequencePrise,

                });

            return results;
        }
    }

}
