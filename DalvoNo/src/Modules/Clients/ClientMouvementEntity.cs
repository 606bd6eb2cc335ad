using System;
using System.Collections.Generic;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace DalvoNo.Modules.Clients;

public class ClientMouvementEntity : IPKable<int>
{
    public int      Id          { get; set; }
    public DateTime Date        { get; set; }
    public string?  Libelle     { get; set; }
    public decimal  Montant     { get; set; }
    public string?  Observation { get; set; }
    public string?  Employe     { get; set; }
    public string?  Poste       { get; set; }

    /// <summary>Détails d'une vente.</summary>
    public IReadOnlyList<OperationDetailLigne>? LignesVente { get; set; }

    /// <summary>Détails d'un achat.</summary>
    public IReadOnlyList<OperationDetailLigne>? LignesAchat { get; set; }

    /// <summary>
    /// Sale lines take precedence. Purchase lines show only when there are no sale lines or the
    /// sale list is empty.
    /// </summary>
    public IReadOnlyList<OperationDetailLigne>? Details =>
        LignesVente is { Count: > 0 } ? LignesVente : LignesAchat;

    /// <summary>
    /// False both for null and for an empty list.
    /// </summary>
    public bool HasDetails => Details is { Count: > 0 };

    // Motif explicite de l'opération caisse.
    public MotifOperationCaisse? Motif { get; set; }

    // Vrai si ce mouvement COMPENSE une opération antérieure. Vrai pour un avoir
    // et pour une annulation.
    public bool EstAnnulation { get; set; }

    // Vrai si ce mouvement EST annulé (son annulation existe) : le bouton d'annulation
    // est alors désactivé, quel qu'en soit le motif.
    public bool EstAnnulee { get; set; }

    // Vrai si la session de caisse du jour est encore ouverte.
    public bool SessionOuverte { get; set; }

    // Sécurité simple : seule une opération non compensée est annulable. L'annulation
    // elle-même n'est pas ré-annulable ; un mouvement d'un montant nul n'a rien à annuler.
    public bool EstAnnulable => !EstAnnulation && !EstAnnulee && Montant != 0;

    /// <summary>
    /// Set by the producer of the row; nothing in this class reads it.
    /// </summary>
    public bool IsAchatClient { get; set; }
}
