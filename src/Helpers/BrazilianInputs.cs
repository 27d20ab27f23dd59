using System.Text;

namespace PelraLio.Helpers;

/// <summary>
/// Masks and checks for Brazilian form fields (phone, CPF, CEP, UF, IMEI, e-mail).
/// The masks run on every keystroke, so each one accepts partial input, never adds a trailing
/// separator (backspace must be able to remove the last character) and gives the same text when
/// applied to its own output. They all accept null and return a non-null string.
/// </summary>
public static class BrazilianInputs
{
    public static string DigitsOnly(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
            if (c is >= '0' and <= '9') sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// "(11) 98765-4321" for 11 digits, "(11) 3456-7890" for 10, partial forms while typing.
    /// At most 11 digits are kept; a pasted "+55 …" loses its country code first.
    /// </summary>
    public static string FormatBrazilPhone(string? value)
    {
        var d = DigitsOnly(value);
        if (d.Length > 11 && d.StartsWith("55") && value!.TrimStart().StartsWith('+'))
            d = d[2..];
        if (d.Length > 11) d = d[..11];

        if (d.Length == 0) return string.Empty;
        if (d.Length <= 2) return "(" + d;
        var ddd = d[..2];
        var rest = d[2..];
        if (rest.Length <= 4) return $"({ddd}) {rest}";
        // Ten digits split the number 4-4; the eleventh (mobile) moves the hyphen one place right.
        var split = rest.Length == 9 ? 5 : 4;
        return $"({ddd}) {rest[..split]}-{rest[split..]}";
    }

    /// <summary>
    /// "000.000.000-00", partial while typing. More than 11 digits cannot be a CPF (a CNPJ has
    /// 14), so they are returned as plain digits, untruncated.
    /// </summary>
    public static string FormatCpf(string? value)
    {
        var d = DigitsOnly(value);
        if (d.Length > 11) return d;
        var sb = new StringBuilder(14);
        for (var i = 0; i < d.Length; i++)
        {
            if (i is 3 or 6) sb.Append('.');
            else if (i == 9) sb.Append('-');
            sb.Append(d[i]);
        }
        return sb.ToString();
    }

    /// <summary>"00000-000", partial while typing; at most 8 digits are kept.</summary>
    public static string FormatCep(string? value)
    {
        var d = DigitsOnly(value);
        if (d.Length > 8) d = d[..8];
        return d.Length <= 5 ? d : d[..5] + "-" + d[5..];
    }

    /// <summary>Upper-case letters without accents, at most two ("pe" → "PE").</summary>
    public static string NormalizeUf(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(2);
        foreach (var c in value.Normalize(NormalizationForm.FormD).ToUpperInvariant())
        {
            if (c is < 'A' or > 'Z') continue;
            sb.Append(c);
            if (sb.Length == 2) break;
        }
        return sb.ToString();
    }

    /// <summary>Digits only, at most 15 (the length of an IMEI).</summary>
    public static string FormatImeiDigits(string? value)
    {
        var d = DigitsOnly(value);
        return d.Length > 15 ? d[..15] : d;
    }

    /// <summary>DDD plus number: 10 or 11 digits, and no DDD starts with 0.</summary>
    public static bool IsValidBrazilPhoneDigits(string? value)
    {
        var d = DigitsOnly(value);
        return d.Length is 10 or 11 && d[0] != '0';
    }

    /// <summary>Eleven digits, not all equal, with both check digits right.</summary>
    public static bool IsValidCpf(string? value)
    {
        var d = DigitsOnly(value);
        if (d.Length != 11 || d.All(c => c == d[0])) return false;
        return CpfCheckDigit(d, 9) == d[9] - '0' && CpfCheckDigit(d, 10) == d[10] - '0';
    }

    private static int CpfCheckDigit(string digits, int count)
    {
        var sum = 0;
        for (var i = 0; i < count; i++)
            sum += (digits[i] - '0') * (count + 1 - i);
        var rest = sum * 10 % 11;
        return rest == 10 ? 0 : rest;
    }

    public static bool IsValidCep(string? value) => DigitsOnly(value).Length == 8;

    /// <summary>
    /// True when the last dot is a decimal point: no comma and one or two digits after it
    /// ("230.50"). pt-BR would read that dot as a thousands separator.
    /// </summary>
    public static bool HasDecimalDot(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        var dot = text.LastIndexOf('.');
        return dot >= 0 && !text.Contains(',') && text.Length - dot - 1 is 1 or 2 && text[(dot + 1)..].All(char.IsDigit);
    }

    /// <summary>Blank is valid (the IMEI is optional); otherwise exactly 15 digits.</summary>
    public static bool IsValidOptionalImei(string? value) =>
        string.IsNullOrWhiteSpace(value) || DigitsOnly(value).Length == 15;

    /// <summary>
    /// Blank is valid (the e-mail is optional). Otherwise one "@" with text before it, a domain
    /// with a dot that neither starts nor ends it, and no spaces. Only a plausibility check.
    /// </summary>
    public static bool IsPlausibleOptionalEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        var email = value.Trim();
        if (email.Any(char.IsWhiteSpace)) return false;
        var at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@')) return false;
        var domain = email[(at + 1)..];
        var dot = domain.LastIndexOf('.');
        return dot > 0 && dot < domain.Length - 1 && !domain.Contains("..");
    }
}
