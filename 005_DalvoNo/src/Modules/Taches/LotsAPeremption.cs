namespace DalvoNo.Modules.Taches;

/// <summary>Recensement des lots à péremption (instantané) : totaux + exemples chiffrés pour la consigne.</summary>
public sealed class LotsAPeremption
{
    public int Perimes { get; init; }
    public int Proches { get; init; }
    public DateTime Limite { get; init; }
    public List<string> ExemplesPerimes { get; init; } = [];
    public List<string> ExemplesProches { get; init; } = [];
}
