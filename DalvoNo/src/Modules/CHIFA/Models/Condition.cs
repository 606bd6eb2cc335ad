/*
 * Plain record of six string properties, each set to null!, which only quiets nullable warnings;
 * every one stays null until assigned.
 */
namespace DalvoNo.Modules.CHIFA.Models;

public partial class Condition
{
    public string Code { get; set; } = null!;

    public string Nature { get; set; } = null!;

    public string Val1 { get; set; } = null!;

    public string Val2 { get; set; } = null!;

    public string Oper1 { get; set; } = null!;

    public string Oper2 { get; set; } = null!;
}
