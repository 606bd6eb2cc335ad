using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

/// <summary>
/// An employee. Employees are stored with the clients, in the Clients table, told apart by the
/// Discriminator column ('EmployeSet').
/// </summary>
public class EmployeSet : ClientSet
{
    private string? codePIN;
    /// <summary>PIN typed at the till to identify the employee.</summary>
    public string? CodePIN { get => codePIN; set => SetProperty(ref codePIN, value); }

    private DateTime? dateEmbauche;
    public DateTime? DateEmbauche { get => dateEmbauche; set => SetProperty(ref dateEmbauche, value); }

    private bool bloquerPinHorsHoraires;
    /// <summary>When set, the PIN is refused outside the employee's working hours.</summary>
    public bool BloquerPinHorsHoraires { get => bloquerPinHorsHoraires; set => SetProperty(ref bloquerPinHorsHoraires, value); }

    private decimal salaireDeBase;
    public decimal SalaireDeBase { get => salaireDeBase; set => SetProperty(ref salaireDeBase, value); }

    private decimal congesPris;
    /// <summary>Leave days taken.</summary>
    public decimal CongesPris { get => congesPris; set => SetProperty(ref congesPris, value); }

    private decimal reliquatConges;
    /// <summary>Leave days carried over.</summary>
    public decimal ReliquatConges { get => reliquatConges; set => SetProperty(ref reliquatConges, value); }

    private int? roleId;
    public int? RoleId { get => roleId; set => SetProperty(ref roleId, value); }

    private RoleSet? role;
    [ForeignKey(nameof(RoleId))]
    public virtual RoleSet? Role { get => role; set => SetProperty(ref role, value); }
}
