/*
 * Adds nothing to ClientSet; it only gives that model its own type name.
 */
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients
{
    public class ClientDto : ClientSet
    {

    }
}
