/*
 * Carries a success flag, optional error text and integer exit code.
 */
namespace DalvoNo.Setup
{
    public class SqlInstallationResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int ExitCode { get; set; }
    }
}
