/*
 * Finds supplier entries whose stored header net is larger than the sum of their lines' nets, and
 * turns each one into a display record. LireAsync runs one raw SQL query through the given
 * DbContext and maps each result row by column name onto EnTeteDiscordant. The record's computed
 * Surplus, Reference and Detail then format those values with the shared fr-FR culture and the Da
 * helper. Titre and Remede supply the banner text shown around the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Stock.JournalAchats
{
    /// <summary>Une entrée dont le net en-tête excède celui de ses lignes.</summary>
    public sealed class EnTeteDiscordant
    {
        public int Id { get; init; }
        public string Numero { get; init; }
        public string Fournisseur { get; init; }
        public DateTime DateEntree { get; init; }

        public decimal NetEnTete { get; init; }
        public decimal NetLignes { get; init; }
        public decimal NetFacture { get; init; }
        public bool RemiseGlobaleDecochee { get; init; }

        /// <summary>
        /// Always positive for rows from LireAsync, because the query keeps only headers above
        /// their lines' sum. For example, 150 − 100 gives 50.
        /// </summary>
        public decimal Surplus => NetEnTete - NetLignes;
        public string Reference => $"N° {Numero} · {Fournisseur} · {DateEntree.ToString("dd/MM/yyyy", ControleEnTetesEntrees.Culture)}";
        public string Detail
        {
            get
            {
                var t = "Net enregistré " + ControleEnTetesEntrees.Da(NetEnTete)
                    + ", lignes " + ControleEnTetesEntrees.Da(NetLignes);
                if (NetFacture != 0) t += ", facture " + ControleEnTetesEntrees.Da(NetFacture);
                t += " : " + ControleEnTetesEntrees.Da(Surplus) + " de trop.";
                if (RemiseGlobaleDecochee)
                    t += " Case « Remise globale » décochée avec une remise saisie.";
                return t;
            }
        }
    }

    /// <summary>
    /// Détecte les entrées dont le net enregistré dépasse celui de leurs lignes :
    /// la dette du fournisseur et les statistiques d'achat en sont surévaluées.
    /// </summary>
    public static class ControleEnTetesEntrees
    {
        internal static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("fr-FR");
        /// <summary>
        /// Formats an amount with two decimals and French separators, followed by the DA suffix.
        /// </summary>
        internal static string Da(decimal montant) => montant.ToString("N2", Culture) + " DA";

        /// <summary>Titre du bandeau selon le nombre d'entrées signalées.</summary>
        public static string Titre(int nombre) => nombre == 1
            ? "1 entrée a un net supérieur à celui de ses lignes : la dette du fournisseur et les statistiques d'achat sont surévaluées."
            : $"{nombre} entrées ont un net supérieur à celui de leurs lignes : les dettes des fournisseurs et les statistiques d'achat sont surévaluées.";

        /// <summary>Marche à suivre pour corriger une entrée signalée.</summary>
        public const string Remede =
            "Ouvrez l'entrée, cochez puis décochez « Remise globale » : ses totaux sont "
            + "recalculés depuis ses lignes et enregistrés. Contrôlez ensuite « Écart facture ».";

        public static async Task<List<EnTeteDiscordant>> LireAsync(DbContext ctx, CancellationToken ct = default)
        {
            // The inner join on lines drops entries that have no lines. The LEFT JOIN with
            // COALESCE gives an empty supplier name when no supplier is linked. HAVING keeps only
            // groups whose header net exceeds the lines' sum. The column aliases must match
            // EnTeteDiscordant's property names for the mapping to fill them.
            const string sql = @"
                SELECT ee.""Id"", e.""Numero"",
                       COALESCE(f.""Nom"", '') AS ""Fournisseur"", e.""DateEntree"",
                       ee.""TotalNet"" AS ""NetEnTete"",
                       SUM(le.""TotalNet"") AS ""NetLignes"",
                       ee.""FactureTotalNet"" AS ""NetFacture"",
                       ee.""GlobalRemiseProrataEnabled"" AS ""RemiseGlobaleDecochee""
                  FROM ""EntreesFournisseurs"" ee
                  JOIN ""LignesEntrees"" le ON le.""EntreeId"" = ee.""Id""
                  JOIN ""Entrees"" e ON e.""Id"" = ee.""Id""
                  LEFT JOIN ""Fournisseurs"" f ON f.""Id"" = e.""FournisseurId""
                 GROUP BY ee.""Id"", e.""Numero"", f.""Nom"", e.""DateEntree"",
                       ee.""TotalNet"", ee.""FactureTotalNet"", ee.""GlobalRemiseProrataEnabled""
                HAVING ee.""TotalNet"" > SUM(le.""TotalNet"")
                 ORDER BY e.""DateEntree"", e.""Numero""";

            return await ctx.Database.SqlQueryRaw<EnTeteDiscordant>(sql).ToListAsync(ct);
        }
    }
}
