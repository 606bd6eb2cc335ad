using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoNo.Migrations {
    /// <summary>
    /// Recalcule le montant théorique (espèces et TPE) de toutes les sessions caisse clôturées
    /// à partir des opérations caisse de chaque session, et met à jour l'écart avec le montant
    /// de clôture.
    ///
    /// Logique SQL :
    ///   - cash = Σ (Montant − MontantTPE) pour les encaissements (TypeOperationCaisse = 0),
    ///            − Σ Montant pour les décaissements (TypeOperationCaisse = 1),
    ///            les décaissements liés à un client étant exclus
    ///   - tpe  = Σ MontantTPE pour les encaissements
    ///
    /// Méthode :
    ///   - SET LOCAL dalvono.caisse_sync = 'on'
    ///   - Idempotent : seules les sessions dont le théorique diffère sont modifiées
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260818092226_ReparerTheoriqueSessionsCloses")]
    public partial class ReparerTheoriqueSessionsCloses : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Example: a receipt of 100 with 30 on card and a 20 disbursement give cash 50 and card
        /// 30. Operation types other than 0 and 1 yield NULL and are ignored by SUM. Closed
        /// sessions with no operations get 0 from the LEFT JOIN and COALESCE. IS DISTINCT FROM also
        /// catches stored NULLs, so re-running changes nothing. A NULL MontantCloture makes the
        /// difference NULL.
        /// </summary>
        public const string SqlReparation = @"SET LOCAL dalvono.caisse_sync = 'on';

WITH calc AS (
    SELECT o.""SessionSetId"" AS sid,
           SUM(CASE WHEN (o.""ClientSetId"" IS NULL OR o.""TypeOperationCaisse"" = 0)
                    THEN CASE o.""TypeOperationCaisse""
                         WHEN 0 THEN o.""Montant"" - COALESCE(o.""MontantTPE"", 0)
                         WHEN 1 THEN -o.""Montant"" END
                    ELSE 0 END) AS cash,
           SUM(CASE WHEN o.""TypeOperationCaisse"" = 0
                    THEN COALESCE(o.""MontantTPE"", 0) ELSE 0 END) AS tpe
    FROM ""OperationCaisseSet"" o
    WHERE o.""SessionSetId"" IS NOT NULL
    GROUP BY o.""SessionSetId""
),
verite AS (
    SELECT s2.""Id"" AS sid, COALESCE(c.cash, 0) AS cash, COALESCE(c.tpe, 0) AS tpe
    FROM ""SessionSet"" s2
    LEFT JOIN calc c ON c.sid = s2.""Id""
    WHERE s2.""DateCloture"" IS NOT NULL
)
UPDATE ""SessionSet"" s
SET ""MontantTheorique""    = v.cash,
    ""MontantTheoriqueTPE"" = v.tpe,
    ""MontantDifference""   = s.""MontantCloture"" - v.cash
FROM verite v
WHERE v.sid = s.""Id""
  AND (s.""MontantTheorique""    IS DISTINCT FROM v.cash
    OR s.""MontantTheoriqueTPE"" IS DISTINCT FROM v.tpe);";

        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // SET LOCAL lasts only until the end of the current transaction, so the flag must run
            // in the same batch as the UPDATE.
            migrationBuilder.Sql(SqlReparation);
        }

        /// <summary>
        /// Earlier values are overwritten and not kept, so they cannot be restored here.
        /// </summary>
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Pas de rollback.
        }
    }
}
