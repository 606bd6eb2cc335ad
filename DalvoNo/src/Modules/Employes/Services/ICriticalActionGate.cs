namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// Garde des actions critiques : demande le PIN de l'employé avant l'action.
	/// </summary>
	public interface ICriticalActionGate
    {
        Task<bool> RequireAsync(string resource = null, string action = null);

        bool RequireIdentity(string resource = null, string action = null);
    }
}
