namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>Types de majoration CHIFA (Simulation.TypeMajoration) : 2 = toutes lignes remboursées ≤ tarif de référence.</summary>
public enum TypeMajorationChifa
{
    MontanteTotal = 2,
}
