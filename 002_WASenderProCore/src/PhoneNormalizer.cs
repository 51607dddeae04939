namespace WASenderPro.Core;

/// <summary>
/// Turns raw phone values into "+digits" numbers. Spaces, dashes, dots and parentheses are
/// dropped; a leading 00 becomes +; a number without + takes the country prefix's digits, its own
/// leading zeros dropped, or is taken as already international when no prefix is given. 8 to 15
/// digits are valid; anything else gets a warning naming the value.
/// </summary>
public static class PhoneNormalizer
{
    public sealed record NormalizeResult(List<Contact> Clean, List<string> Warnings, int DuplicateCount);

    public static NormalizeResult NormalizeBulkDetailed(IEnumerable<string> raw, string? countryCodePrefix)
    {
        var clean = new List<Contact>();
        var warnings = new List<string>();
        var seen = new HashSet<string>();
        int duplicates = 0;
        var prefix = new string((countryCodePrefix ?? "").Where(char.IsAsciiDigit).ToArray());

        foreach (var value in raw)
        {
            var s = new string(value.Where(c => c is not (' ' or '-' or '.' or '(' or ')')).ToArray());
            var digits = s.StartsWith('+') ? s[1..] : s;
            if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
            {
                warnings.Add(SR.Get("Warn_NotANumber", value));
                continue;
            }
            if (!s.StartsWith('+'))
            {
                if (digits.StartsWith("00")) digits = digits[2..];
                else if (prefix.Length > 0) digits = prefix + digits.TrimStart('0');
            }
            if (digits.Length is < 8 or > 15)
            {
                warnings.Add(SR.Get("Warn_BadLength", value));
                continue;
            }
            if (seen.Add(digits)) clean.Add(new Contact("+" + digits));
            else duplicates++;
        }
        return new NormalizeResult(clean, warnings, duplicates);
    }

    public static (List<Contact> Contacts, List<string> Warnings) NormalizeBulk(IEnumerable<string> raw, string? countryCodePrefix)
    {
        var r = NormalizeBulkDetailed(raw, countryCodePrefix);
        return (r.Clean, r.Warnings);
    }
}
