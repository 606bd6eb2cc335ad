/*
 * Represents a client purchase entry as a subtype of EntreeSet, pairing the client and optional
 * session keys with their navigation objects and the linked cash operations; every setter except
 * those of ClientSetId and OperationCaisseSets routes through the inherited SetProperty.
 */
using DalvoNo.Models;
using System.Collections.Generic;

namespace BrinoVan.DomainModels.Models;

/// <summary>
/// Purchase entry tied to one client and, when one was open, one cash session.
/// </summary>
public class EntreesAchatClientSet : EntreeSet
{
    public int ClientSetId { get; set; }

    private EntreeSet _idNavigation;
    public virtual EntreeSet IdNavigation { get => _idNavigation; set => SetProperty(ref _idNavigation, value); }

    /// <summary>
    /// Nullable, so an entry can exist with no session attached.
    /// </summary>
    private int? sessionSetId;
    public int? SessionSetId { get => sessionSetId; set => SetProperty(ref sessionSetId, value); }

    private SessionSet sessionSet;
    public SessionSet SessionSet { get => sessionSet; set => SetProperty(ref sessionSet, value); }

    private ClientSet clientSet;

    public virtual ClientSet CLientSet { get => clientSet; set => SetProperty(ref clientSet, value); }

    public virtual ICollection<OperationCaisseSet> OperationCaisseSets { get; internal set; }
}
