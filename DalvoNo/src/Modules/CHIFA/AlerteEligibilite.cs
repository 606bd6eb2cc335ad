/*
 * Carries an immutable alert value: a product name, a remaining-day count and a message.
 */
namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// As a record struct, instances compare equal when all three fields match; JoursRestants accepts
/// any int, negatives included.
/// </summary>
public readonly record struct AlerteEligibilite(
    string NomProduit,
    int JoursRestants,
    string Message);
