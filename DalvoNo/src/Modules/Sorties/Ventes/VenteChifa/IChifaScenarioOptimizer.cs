using System.Collections.Generic;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
    // Scénario ranké
    public sealed record ScenarioRanke(
        int Rang,
        SimulationResult Simulation,
        List<JustificationLigne> Justifications,
        string RaisonGlobale,
        decimal EcartAvecOptimal);

    // Résultat de sélection
    public sealed record SelectionResult(
        ScenarioRanke Optimal,
        List<ScenarioRanke> Alternatives,
        ScenarioRanke MajorationMax);
}
