using DalvoNo.Modules.Sorties.Instances.VoiceNotes;

namespace Sales.Tests;

/// <summary>Job 4: voice notes recorded on an instance, kept in the media database.</summary>
[Collection(CollectionVentes.Nom)]
public class NotesVocalesTests(BaseDeVentes _)
{
    private static byte[] Wav(int octetsParSeconde, int octetsDeDonnees)
    {
        var wav = new byte[44 + octetsDeDonnees];
        BitConverter.GetBytes(octetsParSeconde).CopyTo(wav, 28);
        BitConverter.GetBytes(octetsDeDonnees).CopyTo(wav, 40);
        return wav;
    }

    [Fact]
    public async Task Les_notes_d_une_instance_se_relisent_avec_leur_duree_puis_se_suppriment()
    {
        var repo = new VoiceNoteRepository();
        int instance = Random.Shared.Next(1_000_000, 2_000_000);

        await repo.SaveAsync(instance, [Wav(16000, 48000), Wav(0, 10)]);

        var resume = await repo.GetResumeBySortieAsync(instance);
        Assert.Equal([3, 0], resume.Select(r => r.DurationSeconds));
        Assert.Equal(2, (await repo.CountBySortiesAsync([instance, instance + 1]))[instance]);

        await repo.DeleteAsync(resume[0].Id);
        Assert.Single(await repo.GetBySortieAsync(instance));
    }
}
