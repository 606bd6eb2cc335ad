/*
 * Immutable record types for exchanging a client's written and voice notes: id-only requests, a
 * combined listing, and add or delete payloads, with value equality from records.
 */
using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

public record ClientNoteDto(int Id, string Texte, DateTime CreeLe, string Auteur);
public record ClientNotesRequest(int ClientId);
/// <summary>
/// Keeps written and voice notes for one client in two separate read-only lists.
/// </summary>
public record ClientNotesDto(
    int ClientId, string NomClient,
    IReadOnlyList<ClientNoteDto> Ecrites, IReadOnlyList<NoteVocaleDto> Vocales);

public record ClientNoteVocaleAudioRequest(int NoteId);

public record ClientNoteAjouterRequest(int ClientId, string Texte);
public record ClientNoteSupprimerRequest(int NoteId);
public record ClientNoteVocaleAjouterRequest(int ClientId, string Base64Wav);
public record ClientNoteVocaleSupprimerRequest(int NoteId);

public record EntreeClotureRequest(int EntreeId, bool Cloturer);
