/*
 * Renders a string as a PNG QR code image with error-correction level Q, sized by pixels per
 * module.
 */
using QRCoder;

namespace DalvoNo.Core.VoiceCapture;

public static class QrCodeService
{
    public static byte[] GeneratePng(string url, int pixelsPerModule = 20)
    {
        using var qrGen = new QRCodeGenerator();
        var qrData = qrGen.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(qrData);
        return png.GetGraphic(pixelsPerModule);        // returns memory not Base64
    }
}
