using System.IO;
using System.Text;

namespace DalvoNo.Modules.Clients.Notes;

/// <summary>Emballage RIFF/WAV du PCM brut.</summary>
public static class WavPcm
{
    public const int TailleEntete = 44;

    /// <summary>PCM brut → WAV complet.</summary>
    public static byte[] Encoder(byte[] pcm, int frequence, short bitsParEchantillon, short canaux)
    {
        pcm ??= [];

        // For 16-bit mono the block is 2 bytes and the byte rate at 16 kHz is 32000.
        var tailleBloc = (short)(canaux * bitsParEchantillon / 8);
        var debit = frequence * tailleBloc;

        using var flux = new MemoryStream(TailleEntete + pcm.Length);
        using var ecriture = new BinaryWriter(flux, Encoding.ASCII, leaveOpen: true);

        ecriture.Write(Encoding.ASCII.GetBytes("RIFF"));
        // 36 is the 44-byte header minus the 8 bytes of "RIFF" and this size field.
        ecriture.Write(36 + pcm.Length); // Taille du bloc RIFF : tout ce qui suit l'en-tête (les 8 premiers octets exclus)
        ecriture.Write(Encoding.ASCII.GetBytes("WAVE"));
        ecriture.Write(Encoding.ASCII.GetBytes("fmt "));
        ecriture.Write(16); // PCM nu : le bloc fmt fait 16 octets, sans extension
        ecriture.Write((short)1); // 1 = PCM entier (non compressé) — le format qu'on écrit
        ecriture.Write(canaux);
        ecriture.Write(frequence);
        ecriture.Write(debit);
        ecriture.Write(tailleBloc);
        ecriture.Write(bitsParEchantillon);
        ecriture.Write(Encoding.ASCII.GetBytes("data"));
        ecriture.Write(pcm.Length);
        ecriture.Write(pcm);

        return flux.ToArray();
    }

    /// <summary>Durée déduite de l'en-tête (taille des données ÷ octets/seconde) ; 0 si l'en-tête manque.</summary>
    public static int DureeSecondes(byte[] wav)
    {
        if (wav is null || wav.Length < TailleEntete)
        {
            return 0;
        }

        try
        {
            // Débit en octets/seconde (= fréquence × taille du bloc).
            var debit = BitConverter.ToInt32(wav, 28);

            // Taille du bloc 'data'.
            var octetsDonnees = BitConverter.ToInt32(wav, 40);

            // Integer division truncates: 48000 data bytes at 32000 per second gives 1.
            return debit is > 0 and var d && octetsDonnees > 0 ? octetsDonnees / d : 0;
        }
        catch
        {
            return 0;
        }
    }
}
