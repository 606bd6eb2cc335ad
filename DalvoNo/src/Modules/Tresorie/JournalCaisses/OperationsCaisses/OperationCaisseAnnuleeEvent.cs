using Prism.Events;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    /// <summary>
    /// Prism publish/subscribe event whose payload is the id of the cancelled cash operation.
    /// </summary>
    public class OperationCaisseAnnuleeEvent : PubSubEvent<int>
    {
    }
}
