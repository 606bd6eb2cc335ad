namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>Paramètres de la base CHIFA Officine : taux de majoration et test de connexion.</summary>
public interface IChifaParametresService
{
    Task RefreshAsync();

    Task<ChifaConnectionTestResult> TestConnectionAsync(string connectionString);
}
