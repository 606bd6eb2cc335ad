namespace DalvoNo.Modules.Taches;

/// <summary>Recensement des lots à péremption (instantané) : totaux + exemples chiffrés pour la consigne.</summary>
public sealed class LotsAPeremption
{
    public int Perimes { get; set; }
    public int Proches { get; set; }
    public DateTime Limite { get; set; }
    public List<string> ExemplesPerimes { get; set; } = [];
    public List<string> ExemplesProches { get; set; } = [];
}
