using DalvoNo.Modules.Sorties.Ventes.VenteChifa;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
}
