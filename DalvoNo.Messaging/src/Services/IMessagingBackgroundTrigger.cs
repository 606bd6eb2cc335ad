/*
 * Starts and stops a periodic messaging sync running in the background.
 */
namespace DalvoNo.Messaging.Services;

public interface IMessagingBackgroundTrigger
{
    void Start();
    void Stop();
}
