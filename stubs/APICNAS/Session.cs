// STAND-IN for APICNAS, the CNAS vendor API through which CHIFA programs open a session on the
// insured's smart card (a device that can't be had here). It carries only what the CHIFA card
// library and worker call, and answers from a CARD IMAGE FILE instead of a reader:
//   the path in the environment variable APICNAS_CARTE, else "carte_apicnas.json" in the current
//   directory; no file means no card (Ouvrir throws APICNASException).
// Card image (JSON):
//   { "Version2": true,                      card generation reported by GetCardInfo
//     "NumeroSerie": "0030F34E84",           card serial number, hex bytes
//     "Donnees": { "CS.ASSURE.NUMERO": "...", ... },   the data items LireDonneeAS answers
//     "Fichiers": { "DELIVRANCES-1": "hex", "PRESCMEDIC-1": "hex", "ALD-1": "hex", ... } }  raw files
// A data item or file absent from the image reads as on a card that lacks it: APICNASException.
using System.Text.Json;

namespace APICNAS;

public enum TypeSession
{
    OUVERTURE,
    CPS,
}

public class APICNASException : Exception
{
    public APICNASException(string message) : base(message)
    {
    }
}

public sealed class Session
{
    private readonly ImageCarte carte;

    private Session(TypeSession type, ImageCarte carte)
    {
        Type = type;
        this.carte = carte;
    }

    public TypeSession Type { get; }

    /// <summary>Ouvre une session sur la carte présente (l'image de carte du fichier).</summary>
    public static Session Ouvrir(TypeSession type)
    {
        string chemin = Environment.GetEnvironmentVariable("APICNAS_CARTE") is { Length: > 0 } c ? c : "carte_apicnas.json";
        if (!File.Exists(chemin))
        {
            throw new APICNASException("Aucune carte dans le lecteur.");
        }
        ImageCarte carte = JsonSerializer.Deserialize<ImageCarte>(File.ReadAllText(chemin))
            ?? throw new APICNASException("Carte illisible.");
        return new Session(type, carte);
    }

    public void Fermer()
    {
    }

    /// <summary>Numéro de série de la carte ; <paramref name="isV2"/> reçoit vrai pour une carte V2.</summary>
    public byte[] GetCardInfo(ref object isV2)
    {
        isV2 = carte.Version2;
        return Convert.FromHexString(carte.NumeroSerie ?? string.Empty);
    }

    /// <summary>Valeur d'une donnée de l'assuré, par son nom (ex. « CS.ASSURE.NUMERO »).</summary>
    public object LireDonneeAS(string nom)
    {
        if (carte.Donnees == null || !carte.Donnees.TryGetValue(nom, out string? valeur))
        {
            throw new APICNASException("Donnée absente : " + nom);
        }
        return valeur;
    }

    /// <summary>Tout le fichier d'enregistrements (la lecture par début et nombre n'est pas rendue : on ne la demande qu'à 0, 0).</summary>
    public byte[] ReadRecordFile(string nom, ref object debut, ref object nombre) => Fichier(nom);

    public byte[] ReadTransparentFile(string nom) => Fichier(nom);

    private byte[] Fichier(string nom)
    {
        if (carte.Fichiers == null || !carte.Fichiers.TryGetValue(nom, out string? hex))
        {
            throw new APICNASException("Fichier absent : " + nom);
        }
        return Convert.FromHexString(hex);
    }

    private sealed class ImageCarte
    {
        public bool Version2 { get; set; }
        public string? NumeroSerie { get; set; }
        public Dictionary<string, string>? Donnees { get; set; }
        public Dictionary<string, string>? Fichiers { get; set; }
    }
}
