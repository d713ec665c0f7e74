/*
 * Turns scanned data into an ordered list of labelled personal fields, or reports that none were
 * found. ReadSyrianPassport and ReadSyrianCard locate the end of a header by its '@' or '#'
 * separators. They decode only that prefix, as strict UTF-8 or else code page 1256, and validate
 * every field; null means the format did not match. Read handles text: it first tries the '#'
 * header, then collects label and value pairs. Dates are always reformatted to day-month-year.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CalneRio
{
    internal static class IdentityFields
    {
        static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
        static readonly Encoding WindowsArabic = Encoding.GetEncoding(1256);
        /// <summary>
        /// Matches one or more words of letters from the listed Arabic ranges, joined by spaces,
        /// dots, apostrophes or hyphens; digits and Latin letters fail.
        /// </summary>
        static readonly Regex ArabicName = new Regex(
            @"\A[\u0621-\u063A\u0641-\u065F\u0670]+(?:[ .'-]+[\u0621-\u063A\u0641-\u065F\u0670]+)*\z");
        /// <summary>
        /// The place is matched lazily, so the date is the last whitespace-separated token, e.g. a
        /// place followed by "5/3/1990".
        /// </summary>
        static readonly Regex Birth = new Regex(@"\A(?<place>.+?)\s+(?<date>[0-9]{1,2}[-/][0-9]{1,2}[-/][0-9]{4})\z");
        static readonly Regex PassportVersion = new Regex(@"\A[0-9]{1,2}\.[0-9]{4}\z");

        // Each row lists the accepted labels for one field; the first is the one shown.
        static readonly string[][] Labels =
        {
            new[] { "الاسم", "الاسم الأول", "الاسم الشخصي", "first name", "firstName", "given name", "givenName" },
            new[] { "الكنية", "اللقب", "اسم العائلة", "surname", "last name", "lastName", "family name", "familyName" },
            new[] { "اسم الأب", "اسم الاب", "father name", "fatherName" },
            new[] { "اسم الأم", "اسم الام", "اسم وكنية الأم", "اسم وكنية الام", "mother name", "motherName" },
            new[] { "تاريخ الميلاد", "تاريخ الولادة", "birth date", "birthDate", "date of birth" },
            new[] { "مكان الميلاد", "مكان الولادة", "birth place", "birthPlace", "place of birth" },
            new[] { "الرقم الوطني", "national number", "nationalNumber", "nationalId" },
            new[] { "رقم الهوية", "رقم البطاقة", "document number", "documentNumber" },
            new[] { "الجنس", "sex", "gender" },
            new[] { "تاريخ الإصدار", "تاريخ الاصدار", "issue date", "issueDate" },
            new[] { "تاريخ الانتهاء", "expiry date", "expiryDate" },
        };

        public static List<Field> Read(string text)
        {
            var header = ReadSyrianHeader(text);
            if (header != null) return header;
            var values = new Dictionary<string, string>();
            foreach (string raw in text.Split(new[] { "\r", "\n", "|", ";", "؛" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = raw.IndexOfAny(new[] { ':', '=', '：' });
                // A line with no separator, or with the separator first and so an empty label, is
                // skipped.
                if (colon < 1) continue;
                string label = raw.Substring(0, colon).Trim().TrimStart('\uFEFF');
                string value = raw.Substring(colon + 1).Trim();
                // A label matches any alias in a row, ignoring case, and the row's first entry
                // becomes the key, so "surname" and "last name" fill the same field.
                var name = Labels.FirstOrDefault(options => options.Contains(label, StringComparer.OrdinalIgnoreCase));
                // Unknown labels, empty values and values with control or replacement characters
                // are skipped rather than failing the scan.
                if (name == null || value.Length == 0 || Regex.IsMatch(value, @"[\p{Cc}\uFFFD]")) continue;
                string previous;
                // The same field repeated with a different value makes the whole text yield an
                // empty list; an identical repeat is accepted.
                if (values.TryGetValue(name[0], out previous) && previous != value) return new List<Field>();
                values[name[0]] = value;
            }
            // At least two fields are needed and one must come from the first two rows, so a lone
            // birth date plus sex yields nothing.
            if (values.Count < 2 || !values.ContainsKey("الاسم") && !values.ContainsKey("الكنية"))
                return new List<Field>();
            // Output order follows the Labels table, not the scan.
            return Labels.Select(options => options[0])
                .Where(values.ContainsKey)
                .Select(label => new Field { Label = label, Value = values[label] })
                .ToList();
        }

        // The first six '#' separators end the header. No text heuristic is
        // needed or used, so photo/signature binary cannot enter field parsing.
        public static List<Field> ReadSyrianCard(byte[] data)
        {
            int index = -1;
            // Finds the sixth '#'; fewer than six means not a card.
            for (int i = 0; i < 6; ++i) { index = Array.IndexOf(data, (byte)'#', index + 1); if (index < 0) return null; }
            return ReadSyrianHeader(DecodeArabic(data, index + 1));
        }

        public static List<Field> ReadSyrianPassport(byte[] data)
        {
            int first = Array.IndexOf(data, (byte)'@');
            // The version before the first '@' is one or two digits, a dot and four digits, e.g.
            // 12.3456, so the '@' must sit at index 6 or 7.
            if (first < 6 || first > 7) return null;
            int second = Array.IndexOf(data, (byte)'@', first + 1);
            return second < 0 ? null : ReadSyrianPassport(DecodeArabic(data, second + 1));
        }

        public static List<Field> ReadSyrianPassport(string text)
        {
            var parts = text.Split(new[] { '@' }, 3);
            if (parts.Length != 3 || !PassportVersion.IsMatch(parts[0])) return null;
            var fields = parts[1].Split(new[] { '#' }).Select(field => field.Trim()).ToArray();
            // Expected order: four names, birth date, birth place, issue date, expiry date, the
            // same nine-digit number twice, then three digits, a hyphen and eight digits.
            if (fields.Length != 11 || !fields.Take(4).All(ArabicName.IsMatch) ||
                !ArabicName.IsMatch(fields[5]) ||
                !Regex.IsMatch(fields[8], @"\A[0-9]{9}\z") || fields[8] != fields[9] ||
                !Regex.IsMatch(fields[10], @"\A[0-9]{3}-[0-9]{8}\z")) return null;
            DateTime birth, issued, expires;
            if (!ReadPassportDate(fields[4], out birth) || !ReadPassportDate(fields[6], out issued) ||
                !ReadPassportDate(fields[7], out expires) || birth > issued || issued >= expires) return null;
            return new List<Field>
            {
                new Field { Label = "الاسم", Value = fields[0] }, new Field { Label = "الكنية", Value = fields[1] },
                new Field { Label = "اسم الأب", Value = fields[2] }, new Field { Label = "اسم الأم", Value = fields[3] },
                new Field { Label = "مكان الولادة", Value = fields[5] }, new Field { Label = "تاريخ الولادة", Value = FormatDate(birth) },
                new Field { Label = "رقم الجواز", Value = fields[8] }, new Field { Label = "تاريخ الإصدار", Value = FormatDate(issued) },
                new Field { Label = "تاريخ الانتهاء", Value = FormatDate(expires) },
            };
        }

        static string DecodeArabic(byte[] data, int length)
        {
            // Length counts bytes from the start; any invalid UTF-8 switches the whole prefix to
            // code page 1256.
            try { return StrictUtf8.GetString(data, 0, length); }
            catch (DecoderFallbackException) { return WindowsArabic.GetString(data, 0, length); }
        }

        static bool ReadPassportDate(string value, out DateTime date)
        {
            // Zero padding is required: 1990/03/05 parses, 1990/3/5 does not.
            return DateTime.TryParseExact(value, "yyyy/MM/dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        static string FormatDate(DateTime date) { return date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture); }

        static List<Field> ReadSyrianHeader(string text)
        {
            // The limit of 7 collects everything after the sixth '#' into parts[6], which is never
            // checked.
            var parts = text.Split(new[] { '#' }, 7).Select(part => part.Trim()).ToArray();
            if (parts.Length != 7 || !parts.Take(4).All(ArabicName.IsMatch) ||
                !Regex.IsMatch(parts[5], @"\A[0-9]{11}\z")) return null;
            var birth = Birth.Match(parts[4]);
            DateTime date;
            // Slashes become hyphens so one pattern accepts both; "5/3/1990" parses as 5 March
            // 1990 and is shown as 05-03-1990.
            if (!birth.Success || !ArabicName.IsMatch(birth.Groups["place"].Value) ||
                !DateTime.TryParseExact(birth.Groups["date"].Value.Replace('/', '-'), "d-M-yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return null;
            return new List<Field>
            {
                new Field { Label = "الاسم", Value = parts[0] },
                new Field { Label = "الكنية", Value = parts[1] },
                new Field { Label = "اسم الأب", Value = parts[2] },
                new Field { Label = "اسم الأم وكنيتها", Value = parts[3] },
                new Field { Label = "مكان الولادة", Value = birth.Groups["place"].Value },
                new Field { Label = "تاريخ الولادة", Value = FormatDate(date) },
                new Field { Label = "الرقم الوطني", Value = parts[5] },
            };
        }

        public sealed class Field
        {
            public string Label { get; set; }
            public string Value { get; set; }
        }
    }
}
