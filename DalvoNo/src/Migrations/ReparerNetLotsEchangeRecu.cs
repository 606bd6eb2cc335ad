#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

/// <summary>
///     Répare le <c>Net</c> des lignes de lot d'une entrée de
///     type <c>EntreesEchangeRecuSet</c> : <c>Net</c> est ramené à
///     <c>round(PrixAchatTtc - Remise, 2)</c>, et <c>MargeReelle</c> et
///     <c>MargeReellePourcent</c> sont recalculées à partir de ce <c>Net</c>.
///     Les triggers utilisateur de <c>LigneEntrees</c> sont désactivés pendant
///     la mise à jour.
///     Les lignes sans écart ne sont pas touchées (idempotent).
///     <c>Down</c> est volontairement vide : réécrire une donnée corrompue est
///     irréversible par conception.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260816171736_ReparerNetLotsEchangeRecu")]
public partial class ReparerNetLotsEchangeRecu : Migration
{
    /// <summary>
    /// Triggers are switched off so the bulk update doesn't fire per-row user logic on
    /// LigneEntrees. They are switched back on at the end of the script. The percentage is stored
    /// as a ratio, not multiplied by 100. For example, PrixAchatTtc 10.005, Remise 0 and PrixVente
    /// 12 give Net 10.01, MargeReelle 1.99 and a percentage of about 0.1988. A zero Net stores 0
    /// instead of dividing. Rows where Net, PrixAchatTtc or Remise is NULL fail the &lt;&gt; test
    /// and are skipped.
    /// </summary>
    public const string Script = """

                                 ALTER TABLE "LigneEntrees" DISABLE TRIGGER USER;

                                 UPDATE "LigneEntrees" l
                                    SET "Net"                 = round(l."PrixAchatTtc" - l."Remise", 2),
                                        "MargeReelle"         = round(l."PrixVente" - round(l."PrixAchatTtc" - l."Remise", 2), 2),
                                        "MargeReellePourcent" = CASE WHEN round(l."PrixAchatTtc" - l."Remise", 2) = 0 THEN 0
                                                                     ELSE round(l."PrixVente" - round(l."PrixAchatTtc" - l."Remise", 2), 2)
                                                                        / round(l."PrixAchatTtc" - l."Remise", 2) END
                                   FROM "EntreeSet" e
                                  WHERE e."Id" = l."EntreeId"
                                    AND e."EntreeType" = 'EntreesEchangeRecuSet'
                                    AND l."Net" <> round(l."PrixAchatTtc" - l."Remise", 2);

                                 ALTER TABLE "LigneEntrees" ENABLE TRIGGER USER;
                                 """;

    /// <summary>
    /// With suppressTransaction set to false, a failure rolls back the trigger change together with
    /// the update.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.Sql(Script, false);

    /// <summary>
    /// Rolling back this migration leaves the repaired values in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
