/*
 * Immutable record holding one pharmacy's id, name, optional phone, active flag, global balance
 * and optional portal pharmacy id.
 */
namespace DalvoNo.Modules.Fournisseurs.Prestataires.Pharmacies;

public record PharmacieMergeRow(int Id,
                                string Nom,
                                string? Telephone,
                                bool Actif,
                                decimal SoldeGlobal,
                                Guid? PortalPharmacieId);
