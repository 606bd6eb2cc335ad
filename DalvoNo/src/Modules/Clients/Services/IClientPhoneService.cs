namespace DalvoNo.Modules.Clients.Services
{
    /// <summary>
    /// Lecture et enregistrement du numéro de téléphone d'un client.
    /// </summary>
    public interface IClientPhoneService
    {
        Task<string?> GetPhoneAsync( int clientId );

        Task SavePhoneAsync( int clientId, string? phone );
    }
}
