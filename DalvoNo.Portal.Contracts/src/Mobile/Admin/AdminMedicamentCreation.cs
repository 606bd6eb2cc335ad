using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile.Admin
{
    /// <summary>
    /// ParPhoto chooses creation from photos rather than from the manual Saisie; CreerGenerique
    /// also asks for a generic of the medicine.
    /// </summary>
    public record AdminMedicamentCreationRequest(AdminMedicamentSaisie Saisie, bool ParPhoto, bool CreerGenerique);
    /// <summary>Résultat de la création : l'identifiant du médicament créé (ou null s'il n'a pas été créé, ex: aucune photo assez lisible).</summary>
    public record AdminMedicamentCreeDto(Guid? Id, string NomCommercial, string Message);
}
