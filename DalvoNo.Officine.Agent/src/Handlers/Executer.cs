namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Traduction homogène des refus du domaine en ErreurMetierException.
/// </summary>
internal static class Executer
{
    /// <summary>
    /// [ajustement_refuse] — InvalidOperationException = refus de
    /// domaine typé, métier par construction.
    /// </summary>
    public static async Task<T> TraduireRefusAsync<T>(Func<Task<T>> action)
    {
        // Only InvalidOperationException is translated; any other exception propagates unchanged.
        try
        {
            return await action();
        }
        catch (InvalidOperationException ex)
        {
            throw new ErreurMetierException("ajustement_refuse", ex.Message);
        }
    }
}
