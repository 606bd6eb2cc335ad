/*
 * Routing settings for one task type: recipients, a threshold, reminder and escalation delays in
 * minutes (60 and 240 by default), and a cap of 30 open tasks.
 */
namespace DalvoNo.Models;

public class TacheRoutageSet
{
    public string Type { get; set; }
    public string Destinataires { get; set; }
    public int Seuil { get; set; }
    public bool Actif { get; set; } = true;
    public int DelaiRelanceMinutes { get; set; } = 60;
    public int DelaiEscaladeMinutes { get; set; } = 240;
    public int MaxTachesOuvertes { get; set; } = 30;
    public DateTime ModifieLe { get; set; } = DateTime.Now;
}
