/*
 * Migrates the media database from empty, saves a voice note, then reads it back through a second
 * context. That way the checked values come from the database and not from the first context's
 * tracked entity.
 */
using DalvoNo.Infrastructure.Media;
using Microsoft.EntityFrameworkCore;

namespace Data.Tests;

[Collection("base")]
public class MediaTests
{
    public MediaTests(BaseDeTest _) { }

    [Fact]
    public void La_base_media_se_cree_par_ses_migrations_et_garde_une_note_vocale()
    {
        using (var media = new MediaDbContext())
        {
            media.Database.Migrate();
            media.InstanceVoiceNotes.Add(new InstanceVoiceNoteSet
            {
                SortieVenteChifaId = 42, WavBytes = new byte[] { 1, 2, 3 }, RecordedAt = DateTime.Now, DurationSeconds = 4
            });
            media.SaveChanges();
        }
        // A new context has nothing tracked, so Single issues a real query and the byte array is
        // read from the column.
        using (var media = new MediaDbContext())
        {
            var note = media.InstanceVoiceNotes.Single(n => n.SortieVenteChifaId == 42);
            Assert.Equal(new byte[] { 1, 2, 3 }, note.WavBytes);
            Assert.Equal(4, note.DurationSeconds);
        }
    }
}
