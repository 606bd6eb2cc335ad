/*
 * Records for voice notes on an instance: a metadata listing per InstanceId, plus fetching, adding
 * and deleting a single note's audio.
 */
using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

public record NoteVocaleDto(
	int Id,
	DateTime EnregistreeLe,
	int DureeSecondes,
	int Octets
);

public record NotesVocalesRequest(int InstanceId);

public record NotesVocalesDto(IReadOnlyList<NoteVocaleDto> Notes);

public record NoteVocaleAudioRequest(int NoteId);

/// <summary>
/// Audio travels as WAV bytes encoded in a Base64 string.
/// </summary>
public record NoteVocaleAudioDto(
	int Id,
	string Base64Wav
);

public record NoteVocaleAjouterRequest(
	int InstanceId,
	string Base64Wav
);

public record NoteVocaleSupprimerRequest(int NoteId);
