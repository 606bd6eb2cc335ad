/*
 * Tests the chip decoder on hand-built hex text. A helper lays out each record as header
 * characters, then one rubric, length and ASCII value triple per field, padded with zeros. The
 * first test decodes one delivery and one prescription, then joins them through Apparier. The
 * second checks that a record whose field runs past its size is refused and the record after it is
 * still read.
 */
using System.Text;
using DalvoNo.ChifaWorker;

namespace Chifa.Tests;

public class PuceV2DecoderTests
{
    // A record: 8 hex header characters, then per field a rubric byte, a length byte and the ASCII
    // value, padded with zeros to the record size.
    private static string Enregistrement(int taille, params string[] champs)
    {
        // The record opens with eight header characters, all zeros here.
        var hex = new StringBuilder("00000000");
        for (int i = 0; i < champs.Length; i++)
        {
            // Rubrics are numbered from 1 in two hex digits, so the tenth field gets 0A. The
            // length byte counts ASCII characters, so "85,00" gets 05 and an empty string gets 00
            // with no value bytes.
            hex.Append((i + 1).ToString("X2")).Append(champs[i].Length.ToString("X2"))
               .Append(Convert.ToHexString(Encoding.ASCII.GetBytes(champs[i])));
        }
        // PadRight only lengthens. Content already longer than taille is left whole, which is why
        // the truncated test passes 0 and cuts the text itself.
        return hex.ToString().PadRight(taille, '0');
    }

    [Fact]
    public void Une_delivrance_est_decodee_et_rattachee_a_sa_prescription()
    {
        string delivrances = Enregistrement(PuceV2Decoder.TailleDelivrance,
            "F001", "PS1", "D001", "PS2", "12A345", "2", "30", "1x3", "85,00", "15032024");
        // The prescription's fifth field "F001" and its "PS1" match values of the delivery. The
        // test expects the pairing to carry the prescription's date and rang "01" onto the
        // delivery.
        string prescriptions = Enregistrement(PuceV2Decoder.TaillePrescription,
            "10032024", "PS1", "01", "", "F001", "", "", "", "", "");

        var decodees = PuceV2Decoder.Apparier(
            PuceV2Decoder.DecoderDelivrances(delivrances, 2),
            PuceV2Decoder.DecoderPrescriptions(prescriptions, 2));

        var d = Assert.Single(decodees);
        // "85,00" is read with a comma as the decimal separator, and "15032024" is read as day,
        // month, year.
        Assert.Equal((101, "12A345", 2m, 30m, 85.00m, "01"), (d.Index, d.NumEnr, d.Qte, d.Duree, d.Ppa, d.Rang));
        Assert.Equal((new DateTime(2024, 3, 15), new DateTime(2024, 3, 10)), (d.DateDeliv, d.DatePresc));
    }

    [Fact]
    public void Un_enregistrement_tronque_est_refuse_et_le_suivant_lu()
    {
        // The posology is too long for the record: its value runs past the 192 characters.
        string tronque = Enregistrement(0, "F001", "PS1", "D001", "PS2", "12A345", "2", "30", new string('X', 80), "85,00", "15032024")
            .Substring(0, PuceV2Decoder.TailleDelivrance);
        string suivant = Enregistrement(PuceV2Decoder.TailleDelivrance, "F002", "PS1", "D002", "PS2", "99B001", "1", "10", "1x1", "120", "01042024");

        // The refused record still takes a position, since the one decoded is expected at Index 2.
        var d = Assert.Single(PuceV2Decoder.DecoderDelivrances(tronque + suivant, 1));
        Assert.Equal((2, "99B001"), (d.Index, d.NumEnr));
    }
}
