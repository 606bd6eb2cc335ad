namespace Sync.Library.Models
{
    /// <summary>
    /// Categorises why a sync attempt failed so UI layers can show a message
    /// tailored to the actual cause (e.g. distinguishing "no Internet" from
    /// any other error).
    /// </summary>
    public enum SyncErrorKind
    {
        /// <summary>No error, or the error category has not been determined.</summary>
        None,

        /// <summary>The device has no network/Internet connectivity.</summary>
        NoConnection,

        /// <summary>Network is up but the server or the API/database could not be reached.</summary>
        ServerUnreachable,

        /// <summary>Some other, non-connectivity failure.</summary>
        Other,
    }
}
