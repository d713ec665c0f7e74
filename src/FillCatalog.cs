/*
 * The fixed vocabulary of the fill-order editor and the step that turns a scan into typing. The
 * palette draws its fields, date parts and actions from here, FillStep.Caption its Arabic names,
 * and FillAsync calls Resolve, which replaces each field step of a profile with a text step holding
 * that field's value from the scan, with dates rewritten in the chosen format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalneRio;

internal static class FillCatalog
{
    /// <summary>
    /// FillProfile's default format comes first, so it is the fallback ShowProfile selects.
    /// </summary>
    internal static readonly string[] DateFormats =
    {
        "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "yyyy/MM/dd", "yyyy-MM-dd", "MM/dd/yyyy", "ddMMyyyy"
    };

    private static readonly FillField[] CardFields =
    {
        FillField.Name, FillField.Surname, FillField.Father, FillField.Mother, FillField.BirthPlace,
        FillField.BirthDate, FillField.NationalId
    };

    private static readonly FillField[] PassportFields =
    {
        FillField.Name, FillField.Surname, FillField.Father, FillField.Mother, FillField.BirthPlace,
        FillField.BirthDate, FillField.PassportNumber, FillField.IssueDate, FillField.ExpiryDate
    };

    /// <summary>
    /// One field step per field the document carries, in the order IdentityFields lists them.
    /// </summary>
    internal static List<FillStep> Fields(bool passport)
    {
        return (passport ? PassportFields : CardFields)
            .Select(delegate(FillField field) { return new FillStep { Action = FillAction.Field, Field = field }; })
            .ToList();
    }

    internal static bool IsDate(FillField field)
    {
        return field == FillField.BirthDate || field == FillField.IssueDate || field == FillField.ExpiryDate;
    }

    /// <summary>
    /// The day, month and year of one date field, each with the .NET format of its part.
    /// </summary>
    internal static List<FillStep> Parts(FillField source)
    {
        return new[] { "dd", "MM", "yyyy" }
            .Select(delegate(string format) { return new FillStep { Action = FillAction.Field, Field = source, Format = format }; })
            .ToList();
    }

    /// <summary>
    /// Every action other than Field; the text step starts without text, which the editor's box
    /// supplies.
    /// </summary>
    internal static List<FillStep> Actions()
    {
        return Enum.GetValues(typeof(FillAction)).Cast<FillAction>()
            .Where(delegate(FillAction action) { return action != FillAction.Field; })
            .Select(delegate(FillAction action) { return new FillStep { Action = action }; })
            .ToList();
    }

    /// <summary>
    /// The names IdentityFields shows for each field.
    /// </summary>
    internal static string FieldName(FillField field)
    {
        switch (field)
        {
            case FillField.Name: return "الاسم";
            case FillField.Surname: return "الكنية";
            case FillField.Father: return "اسم الأب";
            case FillField.Mother: return "اسم الأم";
            case FillField.BirthPlace: return "مكان الولادة";
            case FillField.BirthDate: return "تاريخ الولادة";
            case FillField.NationalId: return "الرقم الوطني";
            case FillField.PassportNumber: return "رقم الجواز";
            case FillField.IssueDate: return "تاريخ الإصدار";
            default: return "تاريخ الانتهاء";
        }
    }

    internal static string PartName(string format)
    {
        switch (format)
        {
            case "dd": return "اليوم";
            case "MM": return "الشهر";
            case "yyyy": return "السنة";
            default: return format;
        }
    }

    internal static string ActionName(FillAction action)
    {
        switch (action)
        {
            case FillAction.Field: return "حقل";
            case FillAction.Text: return "نص";
            case FillAction.Space: return "مسافة";
            case FillAction.Tab: return "Tab";
            case FillAction.BackTab: return "Shift+Tab";
            case FillAction.Enter: return "Enter";
            case FillAction.Left: return "سهم يسار";
            case FillAction.Right: return "سهم يمين";
            case FillAction.Up: return "سهم أعلى";
            case FillAction.Down: return "سهم أسفل";
            case FillAction.Slash: return "شرطة مائلة /";
            case FillAction.Hyphen: return "شرطة -";
            default: return "انتظار";
        }
    }

    /// <summary>
    /// The labels a field can carry: cards name the mother "اسم الأم وكنيتها", and labelled text
    /// says "الميلاد" where cards and passports say "الولادة".
    /// </summary>
    private static string[] Labels(FillField field)
    {
        switch (field)
        {
            case FillField.Mother: return new[] { "اسم الأم", "اسم الأم وكنيتها" };
            case FillField.BirthPlace: return new[] { "مكان الولادة", "مكان الميلاد" };
            case FillField.BirthDate: return new[] { "تاريخ الولادة", "تاريخ الميلاد" };
            default: return new[] { FieldName(field) };
        }
    }

    /// <summary>
    /// Returns the steps to type, or null with the missing field's name when the scan lacks a field
    /// or a readable date that the profile needs.
    /// </summary>
    internal static List<FillStep> Resolve(FillProfile profile, List<IdentityFields.Field> fields, out string missing)
    {
        missing = null;
        List<FillStep> resolved = new List<FillStep>();
        foreach (FillStep step in profile.Steps)
        {
            if (step.Action != FillAction.Field)
            {
                resolved.Add(step);
                continue;
            }
            string[] labels = Labels(step.Field);
            IdentityFields.Field found = fields.FirstOrDefault(delegate(IdentityFields.Field field) { return labels.Contains(field.Label); });
            string value = found == null ? null : found.Value;
            DateTime date;
            if (value != null && IsDate(step.Field))
            {
                // Dates are read as IdentityFields reads them: day, month, year, split by '/' or '-'.
                value = DateTime.TryParseExact(value.Replace('/', '-'), "d-M-yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                    ? date.ToString(string.IsNullOrEmpty(step.Format) ? profile.DateFormat : step.Format, CultureInfo.InvariantCulture)
                    : null;
            }
            if (value == null)
            {
                missing = FieldName(step.Field);
                return null;
            }
            resolved.Add(new FillStep { Action = FillAction.Text, Text = value });
        }
        return resolved;
    }
}
