namespace DalvoNo.Modules.Stock.Echanges.EnLigne;

/// <summary>Identité de cette officine sur le portail : son identifiant et son code SelvaZo.</summary>
public static class OfficineProfil
{
    public static Guid Id { get; set; }
    public static string? CodeSelvaZo { get; set; }
}
