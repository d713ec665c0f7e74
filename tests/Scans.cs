/*
 * Made-up scans shared by the tests: a passport as its reader sends it, and the header of a
 * Syrian ID card.
 */
using System.Text;

internal static class Scans
{
    internal const string PassportText =
        "12.3456@محمد#الأحمد#خالد#فاطمة#1990/03/05#دمشق#2015/01/10#2025/01/09#123456789#123456789#123-45678901@";
    internal const string CardText = "محمد#الأحمد#خالد#فاطمة الحسن#دمشق 5/3/1990#01234567890#";

    /// <summary>
    /// The card header in code page 1256 followed by photo bytes, as the reader sends it.
    /// </summary>
    internal static byte[] CardBytes()
    {
        byte[] header = Encoding.GetEncoding(1256).GetBytes(CardText);
        byte[] data = new byte[header.Length + 4];
        header.CopyTo(data, 0);
        new byte[] { 0xFF, 0xD8, 0x00, 0x81 }.CopyTo(data, header.Length);
        return data;
    }
}
