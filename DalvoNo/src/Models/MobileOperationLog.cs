namespace DalvoNo.Models;

/// <summary>
/// Journal des opérations reçues des mobiles. <c>OperationId</c> sert de clé
/// d'idempotence ; le résultat mémorisé est conservé dans <c>ResultatJson</c>.
/// </summary>
public class MobileOperationLog
{
    /// <summary>
    /// The same OperationId lets a repeated mobile call return the stored result instead of
    /// replaying it.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Identifiant de l'opération, <c>null</c> quand le mobile n'en fournit pas.
    /// </summary>
    public string? OperationId { get; set; }

    public string Methode { get; set; } = null!;

    public int? EmployeSetId { get; set; }

    /// <summary>
    /// Résultat sérialisé de l'opération.
    /// </summary>
    public string? ResultatJson { get; set; }

    /// <summary>
    /// Local time, taken when the object is built.
    /// </summary>
    public DateTime CreeLe { get; set; } = DateTime.Now;
}
