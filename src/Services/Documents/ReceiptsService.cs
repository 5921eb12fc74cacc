using System;
using System.Globalization;
using QRCoder;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Codes printed on receipts.</summary>
public static class ReceiptsService
{
    /// <summary>
    /// A PNG of the receipt's code: for "QRCODE", a QR code holding the company, number, amount,
    /// date and extra text separated by '|'. Other kinds give null.
    /// </summary>
    public static byte[]? Generate(string kind, string number, decimal amount, string company, DateTime date, string extra)
    {
        if (!string.Equals(kind, "QRCODE", StringComparison.OrdinalIgnoreCase)) return null;
        string payload = string.Join("|", company, number, amount.ToString("0.##", CultureInfo.InvariantCulture),
            date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), extra);
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(4);
    }
}
