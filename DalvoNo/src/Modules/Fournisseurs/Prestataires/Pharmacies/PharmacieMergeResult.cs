namespace DalvoNo.Modules.Fournisseurs.Prestataires.Pharmacies;

/// <summary>Bilan d'une fusion de pharmacies.</summary>
public record PharmacieMergeResult(int CopiesSupprimees,
                                   int EchangesRecusRepointes,
                                   int EchangesEnvoyesRepointes,
                                   decimal SoldeInitialAbsorbe,
                                   bool LienPortailRepris);
