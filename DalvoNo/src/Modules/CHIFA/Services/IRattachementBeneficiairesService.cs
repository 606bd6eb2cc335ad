namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>Rattachement des bénéficiaires CHIFA Officine aux fiches clients de l'officine.</summary>
public interface IRattachementBeneficiairesService
{
}
