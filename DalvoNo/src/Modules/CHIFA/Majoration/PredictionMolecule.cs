namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Une suggestion de prediction de molecule.
/// </summary>
public sealed record PredictionMolecule(
    string Noeud,
    double Probabilite,
    string Source,
    bool DejaServiAuPatient);
