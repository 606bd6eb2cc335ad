namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>Réparation des ventes CHIFA restées en instance après un échec de signature.</summary>
public interface IVentesChifaSignatureEchoueeService
{
    Task<(int Reparees, int Inchangees)> ReparerAsync(CancellationToken ct = default);
}
