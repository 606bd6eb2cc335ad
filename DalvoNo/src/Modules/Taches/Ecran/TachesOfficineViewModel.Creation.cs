/*
 * Backing fields for creation-form properties; duration 120 and day 1 match
 * ReinitialiserFormulaire.
 */
namespace DalvoNo.Modules.Taches.Ecran;

public partial class TachesOfficineViewModel
{
    private OptionTache<string> _nvDestinataire;
    private DateTime? _nvProgDate, _nvEchDate;
    private OptionTache<int> _nvPriorite;
    private OptionTache<string> _nvPreuve;
    private bool _nvValidation;
    private int _nvDuree = 120, _nvJourMois = 1;
}
