using Prism.Events;

namespace DalvoNo.Modules.Configurations.Parametres;

/// <summary>
/// Event fired when parameters are saved
/// </summary>
public class ParametresSavedEvent : PubSubEvent
{
}
