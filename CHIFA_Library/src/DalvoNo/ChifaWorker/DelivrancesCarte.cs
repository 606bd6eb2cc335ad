/*
 * Reads délivrance records from a card session file by file, decodes them with PuceV2Decoder and
 * returns them in a LectureDelivrances. Lire walks DELIVRANCES-1 up to PuceV2Decoder.NbFichiers
 * and pairs each file's records with the PRESCMEDIC file of the same index. It stops early at the
 * first missing, empty or short file. LireFichier is the only card access and turns every failure
 * into null. The elapsed time and a completeness flag travel with the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using APICNAS;

namespace DalvoNo.ChifaWorker
{
    #region Résultat

    public sealed class LectureDelivrances
    {
        public bool CarteV2 { get; set; }
        public long DureeMs { get; set; }
        public List<DelivranceCarteBrute> Delivrances { get; } = new List<DelivranceCarteBrute>();
        /// <summary>
        /// Stays true unless the time budget runs out or an exception interrupts the loop. A
        /// missing or short file still counts as complete.
        /// </summary>
        public bool Complete { get; set; } = true;
    }

    #endregion

    /// <summary>
    /// Lecture des délivrances enregistrées dans la carte V2 (fichiers DELIVRANCES-1..4,
    /// appariés aux ordonnances des fichiers PRESCMEDIC-1..4). La carte V1 ne contient aucune
    /// délivrance : le résultat est vide, sans erreur.
    /// </summary>
    internal static class DelivrancesCarte
    {
        /// <summary>
        /// The budget is checked before each file, so a read that starts under 4 s can finish past
        /// it.
        /// </summary>
        private static readonly TimeSpan Budget = TimeSpan.FromSeconds(4d);

        #region Lecture

        public static LectureDelivrances Lire(Session session)
        {
            LectureDelivrances resultat = new LectureDelivrances();
            Stopwatch chrono = Stopwatch.StartNew();
            try
            {
                // ─── DPF (V2) : délivrances ──────────────────────────────
                for (int index = 1; index <= PuceV2Decoder.NbFichiers; index++)
                {
                    if (chrono.Elapsed > Budget)
                    {
                        resultat.Complete = false;
                        break;
                    }
                    string contenu = LireFichier(session, "DELIVRANCES-" + index);
                    if (contenu == null)
                    {
                        break;
                    }
                    // Set once any DELIVRANCES file is readable, even if it decodes to no records.
                    resultat.CarteV2 = true;
                    List<DelivranceCarteBrute> delivrances = PuceV2Decoder.DecoderDelivrances(contenu, index);
                    if (delivrances.Count == 0)
                    {
                        break;
                    }
                    // The PRESCMEDIC read may return null, and the decoder receives that null as
                    // is.
                    Dictionary<int, DelivranceCarteBrute> prescriptions = PuceV2Decoder.DecoderPrescriptions(LireFichier(session, "PRESCMEDIC-" + index), index);
                    resultat.Delivrances.AddRange(PuceV2Decoder.Apparier(delivrances, prescriptions));
                    // A file holding fewer than the full record count is taken as the last one, so
                    // the next index is not read.
                    if (delivrances.Count < PuceV2Decoder.NbEnregistrements)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Historique carte : " + ex.Message);
                resultat.Complete = false;
            }
            resultat.DureeMs = chrono.ElapsedMilliseconds;
            Console.WriteLine(string.Format("Historique carte : {0} délivrance(s), ", resultat.Delivrances.Count)
                + string.Format("V2={0}, complet={1}, {2} ms", resultat.CarteV2, resultat.Complete, resultat.DureeMs));
            return resultat;
        }

        #endregion

        #region Transport

        private static string LireFichier(Session session, string nom)
        {
            try
            {
                object debut = 0;
                object nombre = 0;
                // Start and count are passed as 0 by reference. Non-empty bytes come back as
                // uppercase hex.
                byte[] donnees = session.ReadRecordFile(nom, ref debut, ref nombre);
                if (donnees == null || donnees.Length == 0)
                {
                    return null;
                }
                return Utils.ByteArrayToString(donnees);
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
