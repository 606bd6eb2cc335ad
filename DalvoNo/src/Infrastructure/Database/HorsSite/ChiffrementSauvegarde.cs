/*
 * Encrypts and decrypts off-site backup streams in a self-describing format. Chiffrer draws a
 * random salt, derives a per-file AES key from the workstation master key with HKDF, and wraps
 * that key with RSA-OAEP for the recovery key. It then writes the header and encrypts the input in
 * 1 MiB AES-GCM blocks, each followed by its 16-byte tag. Both opening paths parse the header with
 * LireEntete and share DechiffrerBlocs: Dechiffrer re-derives the key from the stored salt, and
 * DechiffrerParRecouvrement unwraps the envelope with the private key. Every block authenticates
 * the whole header, its index and a last-block flag, so both sides must build identical nonces and
 * AAD.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalvoNo.Infrastructure.Database.HorsSite;

/// <summary>
/// Format « SPHSAV01 » : en-tête + enveloppe RSA-OAEP-SHA256 de la clé de fichier, puis corps découpé
/// en blocs AES-GCM. Un fichier qui ne s'ouvre pas lève une exception.
/// </summary>
public static class ChiffrementSauvegarde
{
    public static readonly byte[] Magique = Encoding.ASCII.GetBytes("SPHSAV01");
    public const string Extension = ".sphs";
    /// <summary>
    /// Plaintext bytes per block. The value is also stored in the header and LireEntete rejects any
    /// other, so changing it makes existing files unreadable.
    /// </summary>
    public const int TailleBloc = 1024 * 1024;
    private const int TailleEtiquette = 16;
    private const int TailleSel = 32;
    private const int TailleCle = 32;

    // Clé publique de recouvrement (SPKI en base64) ; la clé privée ne figure pas dans le code.
    public const string CleRecouvrement = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA1mKY8xKMSeWjPwc8O+GNQlqEMaukKroCnt6E6+Z1eedikEqxB7CaEMNWtngYHznXahoNO/BYqAYpasrkrHwFvpCn+YUh3PWS2u/UwCzGxA/fOh/iyyRJR+HVCM4P2gd9NYo6Lwex/1fK829MxjGqmcRyliqxbhoEN8VmofrNjda6qILz++kpz68dCG4nbmO/jYWeVtiZqmEJ2yWpICxPvCX1SLrumLsyTwRzmIaC/jS2F6D4LzZOH26j3aPgQ0dysu+dI3yLKZt/aJj2J4YYfkSVWYU2Hzuf0tDG/nJTj4xhJAX5PYKn9XKyL2Dr6Q/FD0gMNHeRkGQRf2/BQ4l8UuomrO+oly6Z3n4wca42cndXPogtIKUZN/fqNvncp30aRDHOC9p1kwqWtE9eKF8zRhZ0dYcL2Wq0ZObkzacU4bz7RRYhAqtsiOSJ4DaEqeBxpzqMTg5TlLCqgti2jJzlXwfOwxgDeyaHEvXVABE3vWlYdysB4CYHYXjU3d1i9n0zAgMBAAE=";

    /// <summary>
    /// HKDF info string. Changing any byte yields different file keys, so existing files no longer
    /// open with the master key.
    /// </summary>
    private static readonly byte[] InfoHkdf = Encoding.ASCII.GetBytes("DalvoNo.SauvegardeHorsSite.v1");

    /// <summary>Empreinte SHA-256 tronquée à 8 octets du SPKI d'une clé : reconnaît la clé de recouvrement destinataire.</summary>
    public static byte[] Empreinte(byte[] spki) { return SHA256.HashData(spki)[..8]; }

    /// <summary>
    /// Sortie : magique, taille de bloc, sel, empreinte de la clé de recouvrement, enveloppe RSA, blocs chiffrés.
    /// L'en-tête entier est en AAD de tout bloc et le dernier bloc est signalé : tronquer des blocs
    /// finaux ou permuter l'ordre échoue à l'ouverture.
    /// <paramref name="cleMaitre"/> est la clé maître du poste ; <paramref name="cleRecouvrementSpki"/>
    /// reçoit l'enveloppe de la clé de fichier, pour la restauration d'urgence.
    /// </summary>
    public static void Chiffrer(Stream clair, Stream chiffre, byte[] cleMaitre,
        string cleRecouvrementSpki = CleRecouvrement)
    {
        ArgumentNullException.ThrowIfNull(clair);
        ArgumentNullException.ThrowIfNull(chiffre);
        if (cleMaitre is null || cleMaitre.Length != TailleCle)
            throw new ArgumentException("Clé maître de 32 octets attendue.", nameof(cleMaitre));

        // An invalid base64 string or SPKI throws here or at import, before anything is written to
        // the output.
        var spki = Convert.FromBase64String(cleRecouvrementSpki);
        // A fresh 32-byte salt per call gives each file its own key, which is why the nonce
        // counter can restart at 0 in every file.
        var sel = RandomNumberGenerator.GetBytes(TailleSel);
        var cle = DeriverCleFichier(cleMaitre, sel);
        try
        {
            byte[] enveloppe;
            using (var rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(spki, out _);
                enveloppe = rsa.Encrypt(cle, RSAEncryptionPadding.OaepSHA256);
            }
            // The header is written before any block because every block's AAD contains it byte
            // for byte.
            var entete = Entete(sel, Empreinte(spki), enveloppe);
            chiffre.Write(entete);

            using var aes = new AesGcm(cle, TailleEtiquette);
            var tamponLecture = new byte[TailleBloc];
            var tamponEcriture = new byte[TailleBloc];
            var sortie = new byte[TailleBloc];
            var etiquette = new byte[TailleEtiquette];

            // Blocks are read one ahead: the next read tells whether the current block is the
            // last.
            var lu = LirePlein(clair, tamponLecture);
            ulong compteur = 0;
            while (true)
            {
                // Only a full block can be followed by more data. For example, 2.5 MiB gives
                // blocks of 1, 1 and 0.5 MiB, and only the third is flagged last. Exactly 2 MiB
                // gives two full blocks, and the second is flagged once the lookahead reads 0.
                // Empty input yields one zero-length block, a lone 16-byte tag.
                var luSuivant = lu == TailleBloc ? LirePlein(clair, tamponEcriture) : 0;
                var dernier = luSuivant == 0;
                aes.Encrypt(Nonce(compteur), tamponLecture.AsSpan(0, lu), sortie.AsSpan(0, lu), etiquette,
                    Aad(entete, compteur, dernier));
                chiffre.Write(sortie, 0, lu);
                chiffre.Write(etiquette);
                if (dernier) break;

                (tamponLecture, tamponEcriture) = (tamponEcriture, tamponLecture);
                lu = luSuivant;
                compteur++;
            }
        }
        finally
        {
            // Wiping in finally clears the file key even when encryption or a write throws.
            CryptographicOperations.ZeroMemory(cle);
        }
    }

    /// <summary>Ouvre avec la clé maître du poste ; échoue sur un fichier d'un autre poste ou modifié.</summary>
    public static void Dechiffrer(Stream chiffre, Stream clair, byte[] cleMaitre)
    {
        if (cleMaitre is null || cleMaitre.Length != TailleCle)
            throw new ArgumentException("Clé maître de 32 octets attendue.", nameof(cleMaitre));
        // The stored salt combined with this workstation's master key rebuilds the file key.
        // Another master key gives another key, and the first tag check throws.
        var (entete, sel, _, _) = LireEntete(chiffre);
        var cle = DeriverCleFichier(cleMaitre, sel);
        try { DechiffrerBlocs(chiffre, clair, cle, entete); }
        finally { CryptographicOperations.ZeroMemory(cle); }
    }

    /// <summary>
    /// Recouvrement : ouvre avec la clé de recouvrement privée. Vérifie l'empreinte de CETTE clé
    /// avant même d'essayer l'enveloppe : un fichier chiffré pour une autre clé est signalé comme tel.
    /// </summary>
    public static void DechiffrerParRecouvrement(Stream chiffre, Stream clair, RSA clePrivee)
    {
        ArgumentNullException.ThrowIfNull(clePrivee);
        var (entete, _, empreinte, enveloppe) = LireEntete(chiffre);
        // Comparing the 8-byte fingerprint first gives a clear message instead of an OAEP
        // decryption error.
        if (!empreinte.AsSpan().SequenceEqual(Empreinte(clePrivee.ExportSubjectPublicKeyInfo())))
            throw new CryptographicException("Ce fichier a été chiffré pour une autre clé de recouvrement.");
        var cle = clePrivee.Decrypt(enveloppe, RSAEncryptionPadding.OaepSHA256);
        try { DechiffrerBlocs(chiffre, clair, cle, entete); }
        finally { CryptographicOperations.ZeroMemory(cle); }
    }

    /// <summary>Reconnaît le début d'un fichier chiffré à sa valeur magique.</summary>
    public static bool EstChiffre(ReadOnlySpan<byte> debut) =>
        debut.Length >= Magique.Length && debut[..Magique.Length].SequenceEqual(Magique);

    /// <summary>
    /// HKDF-SHA256 with the master key as input material, the salt and InfoHkdf. The same pair
    /// always gives the same 32-byte key, which is what lets Dechiffrer rebuild it.
    /// </summary>
    internal static byte[] DeriverCleFichier(byte[] cleMaitre, byte[] sel) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, cleMaitre, TailleCle, sel, InfoHkdf);

    private static byte[] Entete(byte[] sel, byte[] empreinte, byte[] enveloppe)
    {
        // Layout is 8 magic + 4 block size + 32 salt + 8 fingerprint + 2 envelope length = 54
        // fixed bytes, then the envelope. With a 2048-bit RSA key the envelope is 256 bytes and
        // the header 310.
        var entete = new byte[Magique.Length + 4 + TailleSel + 8 + 2 + enveloppe.Length];
        var span = entete.AsSpan();
        Magique.CopyTo(span);
        var pos = Magique.Length;
        BinaryPrimitives.WriteInt32LittleEndian(span[pos..], TailleBloc);
        pos += 4;
        sel.CopyTo(span[pos..]);
        pos += TailleSel;
        empreinte.CopyTo(span[pos..]);
        pos += 8;
        BinaryPrimitives.WriteUInt16LittleEndian(span[pos..], (ushort)enveloppe.Length);
        pos += 2;
        enveloppe.CopyTo(span[pos..]);
        return entete;
    }

    private static (byte[] Entete, byte[] Sel, byte[] Empreinte, byte[] Enveloppe) LireEntete(Stream chiffre)
    {
        var fixe = new byte[Magique.Length + 4 + TailleSel + 8 + 2];
        if (LirePlein(chiffre, fixe) != fixe.Length || !EstChiffre(fixe))
            throw new CryptographicException("Fichier de sauvegarde chiffrée illisible (en-tête absent).");

        var pos = Magique.Length;
        if (BinaryPrimitives.ReadInt32LittleEndian(fixe.AsSpan(pos)) != TailleBloc)
            throw new CryptographicException("Taille de bloc inattendue.");
        pos += 4;
        var sel = fixe.AsSpan(pos, TailleSel).ToArray();
        pos += TailleSel;
        var empreinte = fixe.AsSpan(pos, 8).ToArray();
        pos += 8;
        int longueur = BinaryPrimitives.ReadUInt16LittleEndian(fixe.AsSpan(pos));
        // 1024 bytes covers RSA keys up to 8192 bits, and the bound keeps a corrupt length from
        // driving the allocation below.
        if (longueur > 1024 || longueur == 0)
            throw new CryptographicException("Enveloppe de clé invalide.");

        var enveloppe = new byte[longueur];
        if (LirePlein(chiffre, enveloppe) != longueur)
            throw new CryptographicException("Fichier tronqué.");

        // Rebuilds the header exactly as written so the AAD matches the encrypting side.
        var entete = new byte[fixe.Length + longueur];
        fixe.CopyTo(entete, 0);
        enveloppe.CopyTo(entete, fixe.Length);
        return (entete, sel, empreinte, enveloppe);
    }

    private static void DechiffrerBlocs(Stream chiffre, Stream clair, byte[] cle, byte[] entete)
    {
        using var aes = new AesGcm(cle, TailleEtiquette);
        // Each stored block is its ciphertext plus a 16-byte tag, so a full one is 1 MiB + 16
        // bytes.
        var tailleChiffree = TailleBloc + TailleEtiquette;
        var tamponLecture = new byte[tailleChiffree];
        var tamponSuivant = new byte[tailleChiffree];
        var sortie = new byte[TailleBloc];

        var lu = LirePlein(chiffre, tamponLecture);
        ulong compteur = 0;
        while (true)
        {
            // Every stored block holds at least its tag, so an empty body or a tail shorter than
            // 16 bytes is rejected.
            if (lu < TailleEtiquette)
                throw new CryptographicException("Fichier tronqué.");
            // Mirrors the encrypting lookahead. If trailing blocks were cut off, the block now
            // read last was encrypted with a last flag of 0, so its tag check fails. Reordered
            // blocks fail on the counter.
            var luSuivant = lu == tailleChiffree ? LirePlein(chiffre, tamponSuivant) : 0;
            var dernier = luSuivant == 0;
            var tailleClaire = lu - TailleEtiquette;
            aes.Decrypt(Nonce(compteur), tamponLecture.AsSpan(0, tailleClaire),
                tamponLecture.AsSpan(tailleClaire, TailleEtiquette), sortie.AsSpan(0, tailleClaire),
                Aad(entete, compteur, dernier));
            // Each block is written as soon as it is authenticated, so when a later block fails
            // the output already holds the earlier ones.
            clair.Write(sortie, 0, tailleClaire);
            if (dernier) break;

            (tamponLecture, tamponSuivant) = (tamponSuivant, tamponLecture);
            lu = luSuivant;
            compteur++;
        }
    }

    private static byte[] Nonce(ulong compteur)
    {
        // The 12-byte GCM nonce is four zero bytes, then the counter in big-endian; block 1 gives
        // eleven zero bytes followed by 01.
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), compteur);
        return nonce;
    }

    private static byte[] Aad(byte[] entete, ulong compteur, bool dernier)
    {
        // The AAD is the header, then the counter on 8 big-endian bytes, then 1 for the last block
        // or 0 otherwise.
        var aad = new byte[entete.Length + 9];
        entete.CopyTo(aad, 0);
        BinaryPrimitives.WriteUInt64BigEndian(aad.AsSpan(entete.Length), compteur);
        aad[^1] = dernier ? (byte)1 : (byte)0;
        return aad;
    }

    private static int LirePlein(Stream s, byte[] tampon)
    {
        var total = 0;
        while (total < tampon.Length)
        {
            // Stream.Read may return fewer bytes than asked, so this loops until the buffer is
            // full; a short total means end of stream.
            var n = s.Read(tampon, total, tampon.Length - total);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
