using System.Text.RegularExpressions;

namespace CalbeLor.EtaSigningAgent.Contracts;

/// <summary>
/// Masks credentials in free text before it is shown or exported: the secret itself becomes
/// <c>***</c> while the words around it stay, so a reader still sees what was there.
/// </summary>
public static class SecretRedactor
{
    private const string Mask = "***";

    /// <summary>
    /// Returns the text with every match of <see cref="Diagnostics.RedactionRegexes"/> masked;
    /// <paramref name="redacted"/>, when given, receives the number of values masked.
    /// </summary>
    public static string Redact(string? text, Action<int>? redacted = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        var count = 0;
        // Assignments go before bare registration keys and e-mail addresses, so a key after
        // "registrationkey=" or an address after "email=" is masked, and counted, once.
        var result = Diagnostics.RedactionRegexes.BearerTokenRegex().Replace(text, m => { count++; return m.Groups[1].Value + Mask; });
        result = Diagnostics.RedactionRegexes.PasswordAssignmentRegex().Replace(result, m => { count++; return m.Groups[1].Value + Mask; });
        result = Diagnostics.RedactionRegexes.Egk1TokenRegex().Replace(result, _ => { count++; return "EGK1." + Mask; });
        result = Diagnostics.RedactionRegexes.EmailAddressRegex().Replace(result, _ => { count++; return Mask; });
        redacted?.Invoke(count);
        return result;
    }
}
