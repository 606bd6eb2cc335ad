/*
 * Plays one voice note at a time. It writes the note's WAV bytes to a temporary file, opens that
 * file in a MediaPlayer, and runs a 100 ms timer that pushes the player position into the note.
 * The fields _player, _note, _cheminTemporaire and _horloge describe the single active playback.
 * Demarrer sets them together and Stop clears them together. Every public path that switches to
 * another note calls Stop before Demarrer, so the previous player, timer and file are released
 * first.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalvoNo.Modules.Sorties.Instances.VoiceNotes;

/// <summary>Cerveau de lecture audio : WPF MediaPlayer + DispatcherTimer,
/// sans dépendance aux widgets XAML.</summary>
public class VoiceNotePlaybackController
{
    private static readonly double[] Vitesses = { 1.0, 1.5, 2.0 };

    private MediaPlayer _player;
    private VoiceNoteListItem _note;
    private string _cheminTemporaire;
    private DispatcherTimer _horloge;

    /// <summary>
    /// On the note already loaded, this toggles IsPaused and starts or stops the timer so progress
    /// freezes with the sound. Any other note replaces the current one from the start.
    /// </summary>
    public void PlayOrPause(VoiceNoteListItem item)
    {
        if (item == null)
        {
            return;
        }

        if (_note == item && _player != null)
        {
            if (item.IsPaused)
            {
                _player.Play();
                item.IsPaused = false;
                (_horloge)?.Start();
            }
            else
            {
                _player.Pause();
                item.IsPaused = true;
                (_horloge)?.Stop();
            }

            return;
        }

        Stop();
        Demarrer(item);
    }

    /// <summary>
    /// Unlike PlayOrPause, a second call on the active note ends playback and resets the note
    /// instead of pausing it.
    /// </summary>
    public void PlayOrStop(VoiceNoteListItem item)
    {
        if (item == null)
        {
            return;
        }

        if (_note == item)
        {
            Stop();
        }
        else
        {
            Stop();
            Demarrer(item);
        }
    }

    public void CyclerVitesse(VoiceNoteListItem item)
    {
        if (item == null)
        {
            return;
        }

        // IndexOf returns -1 for a speed not in the table, and the formula then yields index 0.
        // For example, 1.5 gives 2.0, and 2.0 wraps to (2+1+3)%3 = 0, which is 1.0. An unknown
        // value also resets to 1.0.
        var idx = Array.IndexOf(Vitesses, item.Vitesse);
        item.Vitesse = Vitesses[(idx + 1 + Vitesses.Length) % Vitesses.Length];
        // The new speed is always stored on the note, but it reaches the player only if this note
        // is playing. Otherwise Demarrer applies it when it creates the player.
        if (_note == item && _player != null)
        {
            _player.SpeedRatio = item.Vitesse;
        }
    }

    public void Deplacer(VoiceNoteListItem item, double fraction)
    {
        if (item == null || _note != item || _player == null)
        {
            return;
        }

        if (!_player.NaturalDuration.HasTimeSpan)
        {
            return;
        }

        // With a 30 s note, a fraction of 0.5 seeks to 15 s. Values outside 0..1 are clamped
        // first, and the progress is pushed at once instead of waiting for the next tick.
        fraction = Math.Max(0, Math.Min(1, fraction));
        _player.Position = TimeSpan.FromSeconds((_player.NaturalDuration.TimeSpan.TotalSeconds * fraction));
        item.MettreAJourProgression(_player.Position.TotalSeconds);
    }

    public void Stop()
    {
        // The timer is stopped first so that no tick reads the player while it is being released.
        _horloge?.Stop();
        _horloge = null;
        if (_player != null)
        {
            try
            {
                _player.Stop();
                _player.Close();
            }
            catch
            {
                // lecteur deja ferme
            }

            _player = null;
        }

        // The file is deleted only after Close, once the player no longer holds it.
        SupprimerFichierTemporaire();
        if (_note != null)
        {
            _note.Reinitialiser();
            _note = null;
        }
    }

    private void Demarrer(VoiceNoteListItem item)
    {
        if (item.WavBytes == null || item.WavBytes.Length < 44)
        {
            MessageBox.Show("Données audio manquantes ou corrompues.",
                "Note vocale", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // MediaPlayer plays from a URI, so the bytes go to a uniquely named file in the temp
            // folder, which Stop deletes later.
            _cheminTemporaire = Path.Combine(Path.GetTempPath(), "vn_" + Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(_cheminTemporaire, item.WavBytes);

            var player = new MediaPlayer
            {
                SpeedRatio = item.Vitesse
            };

            // The handlers compare against the note this player was started for. An event that
            // arrives after another note has taken over therefore leaves that newer playback
            // running.
            var noteSuivie = item;
            player.MediaEnded += (_, _) =>
            {
                if (_note == noteSuivie)
                {
                    Stop();
                }
            };
            player.MediaFailed += (_, args) =>
            {
                if (_note == noteSuivie)
                {
                    Stop();
                }

                MessageBox.Show("Erreur de lecture audio :\n" + args.ErrorException?.Message,
                    "Note vocale", MessageBoxButton.OK, MessageBoxImage.Warning);
            };

            player.Open(new Uri(_cheminTemporaire));
            player.Play();

            // The fields are assigned only after Open and Play return. If anything throws, the
            // catch calls Stop, which deletes the file and clears whatever is already set.
            _player = player;
            _note = item;
            item.IsPlaying = true;
            item.IsPaused = false;
            item.MettreAJourProgression(0);

            _horloge = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _horloge.Tick += (_, _) =>
            {
                if (_player == null || _note == null)
                {
                    return;
                }

                _note.MettreAJourProgression(_player.Position.TotalSeconds);
            };
            _horloge.Start();
        }
        catch
        {
            Stop();
        }
    }

    private void SupprimerFichierTemporaire()
    {
        if (_cheminTemporaire == null)
        {
            return;
        }

        try
        {
            // A failed delete is ignored and the path is cleared anyway, so the same file is never
            // tried again.
            File.Delete(_cheminTemporaire);
        }
        catch
        {
            // ignore
        }

        _cheminTemporaire = null;
    }
}
