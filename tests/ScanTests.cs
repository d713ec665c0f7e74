using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CalneRio;
using Xunit;

public class ScanTests
{
    private sealed class Shown
    {
        internal readonly List<string> Texts = new List<string>();
        internal readonly List<byte[]> Binaries = new List<byte[]>();
        internal string Title;
        internal List<IdentityFields.Field> Document;

        internal void Dispatch(byte[] data)
        {
            SerialScanBuffer.Dispatch(data, Texts.Add, Binaries.Add, (fields, title) => { Document = fields; Title = title; });
        }
    }

    private static string Pairs(List<IdentityFields.Field> fields)
    {
        return string.Join("|", fields.Select(field => field.Label + "=" + field.Value));
    }

    [Fact]
    public void SerialScanIsReleasedOnceTheLineGoesQuiet()
    {
        SerialScanBuffer buffer = new SerialScanBuffer();
        List<string> texts = new List<string>();
        byte[] first = Encoding.UTF8.GetBytes("ABC"), second = Encoding.UTF8.GetBytes("123\r\n");
        buffer.Receive(first, first.Length);
        buffer.Receive(second, second.Length);
        buffer.FlushAfterIdle(texts.Add, data => { }, (fields, title) => { });
        Assert.Empty(texts);
        Thread.Sleep(300);
        buffer.FlushAfterIdle(texts.Add, data => { }, (fields, title) => { });
        Assert.Equal(new[] { "ABC123" }, texts);
        Assert.False(buffer.HasPending);
    }

    [Fact]
    public void PassportBytesAreReadAsAPassport()
    {
        Shown shown = new Shown();
        shown.Dispatch(Encoding.UTF8.GetBytes(Scans.PassportText + "\u0001photo"));
        Assert.Equal("بيانات جواز السفر", shown.Title);
        Assert.Equal("الاسم=محمد|الكنية=الأحمد|اسم الأب=خالد|اسم الأم=فاطمة|مكان الولادة=دمشق|تاريخ الولادة=05-03-1990|" +
            "رقم الجواز=123456789|تاريخ الإصدار=10-01-2015|تاريخ الانتهاء=09-01-2025", Pairs(shown.Document));
    }

    [Fact]
    public void CardBytesInCodePage1256AreReadAsACard()
    {
        Shown shown = new Shown();
        shown.Dispatch(Scans.CardBytes());
        Assert.Equal("بيانات الهوية", shown.Title);
        Assert.Equal("الاسم=محمد|الكنية=الأحمد|اسم الأب=خالد|اسم الأم وكنيتها=فاطمة الحسن|مكان الولادة=دمشق|" +
            "تاريخ الولادة=05-03-1990|الرقم الوطني=01234567890", Pairs(shown.Document));
    }

    [Fact]
    public void LabelledTextIsOneBlockAndPlainLinesAreSeparateBarcodes()
    {
        Shown labelled = new Shown();
        labelled.Dispatch(Encoding.UTF8.GetBytes("الاسم: محمد\r\nsurname: الأحمد\r\n"));
        Assert.Equal(new[] { "الاسم: محمد\r\nsurname: الأحمد" }, labelled.Texts);

        Shown plain = new Shown();
        plain.Dispatch(Encoding.UTF8.GetBytes("ABC123\r\n\r\nXYZ\u001d789\n"));
        Assert.Equal(new[] { "ABC123", "XYZ\u001d789" }, plain.Texts);
        Assert.Null(plain.Document);
    }

    [Fact]
    public void ControlBytesAndUnlabelledCodePage1256AreBinary()
    {
        byte[] control = { 0x41, 0x00, 0x42 };
        byte[] invalidUtf8 = { 0xC7, 0xE1, 0xC7, 0xD3, 0xE3 };
        foreach (byte[] data in new[] { control, invalidUtf8 })
        {
            Shown shown = new Shown();
            shown.Dispatch(data);
            Assert.Same(data, Assert.Single(shown.Binaries));
            Assert.Empty(shown.Texts);
        }
    }

    [Fact]
    public void KeyboardScanTextIsReadAsPassportOrCard()
    {
        Assert.Equal(9, IdentityFields.ReadSyrianPassport(Scans.PassportText).Count);
        Assert.Equal("اسم الأم وكنيتها=فاطمة الحسن", Pairs(IdentityFields.Read(Scans.CardText).Skip(3).Take(1).ToList()));
    }
}
