namespace DalvoNo.Modules.CHIFA;

/// <summary>Un numéro de téléphone et sa provenance au sein du dossier assuré.</summary>
public readonly record struct TelephoneBeneficiaire(string Numero, bool DeLaFamille);
