using System;

namespace DalvoNo.Modules.Sorties;

/// <summary>
/// Date d'une facture au moment de son enregistrement : une facture nouvelle
/// prend la date du moment, une facture existante garde la sienne.
/// </summary>
public static class DateVente
{
    public static DateTime AuValider(int id, DateTime dateActuelle, DateTime maintenant)
    {
        // Id 0 marks an unsaved invoice. For example, a new invoice drafted at 09:00 and saved at
        // 09:15 gets 09:15, while a saved one keeps its date.
        return id == 0 ? maintenant : dateActuelle;
    }
}
