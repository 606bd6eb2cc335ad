namespace DalvoNo.Officine.Agent.Handlers;

using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Portal.Contracts.Mobile;

/// <summary>Pont entre les UG vendues des statistiques et le contrat wire pour <c>ca.stats</c>.</summary>
public static class UgVenduesMapper
{
    /// <summary>Mappage pur (saisissable sans DI).</summary>
    public static UgVenduesStatDto VersDto(UgVendues u)
    {
        // Le contrat mobile n'a pas de part « autre » : on la replie avec le BL.
        return new UgVenduesStatDto(
            CaAvecUg: u.CaAvecUg,
            CaSansUg: u.CaSansUg,
            CaUgFacture: u.CaUgFacture,
            CaUgBl: u.CaUgBl + u.CaUgAutre,
            BoitesUgFacture: u.BoitesUgFacture,
            BoitesUgBl: u.BoitesUgBl + u.BoitesUgAutre);
    }

    /// <summary>Appelle le lecteur métier et projette. Une erreur (Stats absent, base injoignable) devient un résultat vide — l'onglet s'affiche quand même.</summary>
    public static async Task<UgVenduesStatDto> LireAsync(Func<Task<UgVendues>> lire)
    {
        try
        {
            // Only the read is guarded. VersDto itself cannot fail on a non-null value.
            return VersDto(await lire());
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so an aborted request is not disguised as an empty tab.
            throw;
        }
        catch
        {
            // Any other failure gives a default UgVendues, so every amount is zero. For example,
            // with CaUgBl 100 and CaUgAutre 20 a normal read sends 120. A failed read sends 0.
            return VersDto(new UgVendues());
        }
    }
}
