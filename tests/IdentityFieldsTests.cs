using System.Linq;
using CalneRio;
using Xunit;

public class IdentityFieldsTests
{
    [Theory]
    [InlineData("123456789#123456789", "123456789#123456780")]
    [InlineData("1990/03/05", "2016/03/05")]
    [InlineData("2025/01/09", "2015/01/10")]
    [InlineData("دمشق", "Damascus")]
    [InlineData("1990/03/05", "1990/3/5")]
    [InlineData("12.3456@", "1.23@")]
    [InlineData("#123-45678901", "#12345678901")]
    public void InvalidPassportsAreRefused(string find, string replace)
    {
        Assert.Null(IdentityFields.ReadSyrianPassport(Scans.PassportText.Replace(find, replace)));
    }

    [Theory]
    [InlineData("01234567890", "0123456789")]
    [InlineData("دمشق 5/3/1990", "دمشق 31/2/1990")]
    [InlineData("دمشق 5/3/1990", "5/3/1990")]
    [InlineData("محمد#", "Mohammad#")]
    public void InvalidCardHeadersAreNotCards(string find, string replace)
    {
        Assert.Null(IdentityFields.ReadSyrianCard(System.Text.Encoding.UTF8.GetBytes(Scans.CardText.Replace(find, replace))));
    }

    [Fact]
    public void CardNeedsSixSeparators()
    {
        Assert.Null(IdentityFields.ReadSyrianCard(System.Text.Encoding.UTF8.GetBytes("محمد#الأحمد#خالد#فاطمة#دمشق 5/3/1990")));
    }

    [Fact]
    public void LabelledTextRules()
    {
        // A repeat with another value voids the scan; an identical repeat is accepted.
        Assert.Empty(IdentityFields.Read("الاسم: محمد\nالكنية: الأحمد\nfirst name: أحمد"));
        Assert.Equal(2, IdentityFields.Read("الاسم: محمد\nالكنية: الأحمد\nfirst name: محمد").Count);
        // Too few fields, or none naming the person, give nothing.
        Assert.Empty(IdentityFields.Read("الاسم: محمد"));
        Assert.Empty(IdentityFields.Read("تاريخ الميلاد: 5/3/1990\nالجنس: ذكر"));
        // Unknown labels and empty values are skipped; output follows the label table.
        var fields = IdentityFields.Read("Surname = الأحمد؛ colour: أزرق | الاسم: | given name: محمد");
        Assert.Equal(new[] { "الاسم", "الكنية" }, fields.Select(field => field.Label).ToArray());
    }
}
