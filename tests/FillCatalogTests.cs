using System.Collections.Generic;
using System.Linq;
using CalneRio;
using Xunit;

public class FillCatalogTests
{
    private static FillStep Field(FillField field, string format = null)
    {
        return new FillStep { Action = FillAction.Field, Field = field, Format = format };
    }

    private static string Typed(List<FillStep> steps)
    {
        return string.Join("|", steps.Select(step => step.Action == FillAction.Text ? step.Text : step.Action.ToString()));
    }

    [Fact]
    public void CardScanResolvesIntoTheStepsToType()
    {
        FillProfile profile = new FillProfile { DateFormat = "yyyy-MM-dd" };
        profile.Steps.AddRange(new[]
        {
            Field(FillField.Name), new FillStep { Action = FillAction.Tab }, Field(FillField.Mother),
            Field(FillField.BirthDate), Field(FillField.BirthDate, "MM"),
            new FillStep { Action = FillAction.Text, Text = "سوري" }, Field(FillField.NationalId)
        });
        string missing;
        List<FillStep> steps = FillCatalog.Resolve(profile, IdentityFields.ReadSyrianCard(Scans.CardBytes()), out missing);
        Assert.Equal("محمد|Tab|فاطمة الحسن|1990-03-05|03|سوري|01234567890", Typed(steps));
        Assert.Null(missing);
    }

    [Fact]
    public void PassportScanResolvesIntoTheStepsToType()
    {
        FillProfile profile = new FillProfile();
        profile.Steps.AddRange(new[]
        {
            Field(FillField.PassportNumber), new FillStep { Action = FillAction.Enter }, Field(FillField.ExpiryDate),
            Field(FillField.IssueDate, "yyyy"), Field(FillField.BirthPlace), Field(FillField.Mother)
        });
        string missing;
        List<FillStep> steps = FillCatalog.Resolve(profile, IdentityFields.ReadSyrianPassport(Scans.PassportText), out missing);
        Assert.Equal("123456789|Enter|09/01/2025|2015|دمشق|فاطمة", Typed(steps));
    }

    [Fact]
    public void LabelledTextUsesItsOwnLabelsForBirth()
    {
        FillProfile profile = new FillProfile();
        profile.Steps.AddRange(new[] { Field(FillField.BirthPlace), Field(FillField.BirthDate, "dd") });
        string missing;
        List<FillStep> steps = FillCatalog.Resolve(profile,
            IdentityFields.Read("الاسم: محمد\nمكان الميلاد: حلب\nتاريخ الميلاد: 5/3/1990"), out missing);
        Assert.Equal("حلب|05", Typed(steps));
    }

    [Fact]
    public void MissingFieldsAndUnreadableDatesGiveNullWithTheirName()
    {
        List<IdentityFields.Field> card = IdentityFields.ReadSyrianCard(Scans.CardBytes());
        FillProfile profile = new FillProfile();
        profile.Steps.AddRange(new[] { Field(FillField.Name), Field(FillField.PassportNumber) });
        string missing;
        Assert.Null(FillCatalog.Resolve(profile, card, out missing));
        Assert.Equal("رقم الجواز", missing);

        profile.Steps = new List<FillStep> { Field(FillField.BirthDate) };
        Assert.Null(FillCatalog.Resolve(profile, IdentityFields.Read("الاسم: محمد\nتاريخ الميلاد: آذار 1990"), out missing));
        Assert.Equal("تاريخ الولادة", missing);

        Assert.Empty(FillCatalog.Resolve(new FillProfile(), card, out missing));
    }

    [Fact]
    public void PaletteOffersTheDocumentsFieldsDatePartsAndActions()
    {
        Assert.DoesNotContain(FillCatalog.Fields(false), step => step.Field == FillField.PassportNumber || FillCatalog.IsDate(step.Field) && step.Field != FillField.BirthDate);
        Assert.Equal(new[] { "تاريخ الإصدار", "تاريخ الانتهاء" },
            FillCatalog.Fields(true).Where(step => FillCatalog.IsDate(step.Field)).Skip(1).Select(step => step.Caption));
        Assert.Equal(new[] { "اليوم · تاريخ الانتهاء", "الشهر · تاريخ الانتهاء", "السنة · تاريخ الانتهاء" },
            FillCatalog.Parts(FillField.ExpiryDate).Select(step => step.Caption));
        Assert.DoesNotContain(FillCatalog.Actions(), step => step.Action == FillAction.Field);
        Assert.Equal("dd/MM/yyyy", FillCatalog.DateFormats[0]);
    }
}
