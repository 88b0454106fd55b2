/*
 * Provides source-generated regexes that find secrets, tokens and email addresses in text; the
 * first two capture the label in group 1 and the value in group 2.
 */
using System.Text.RegularExpressions;

namespace CalbeLor.EtaSigningAgent.Contracts.Diagnostics;

public static partial class RedactionRegexes
{
    /// <summary>
    /// The lookahead skips values that already start with ***.
    /// </summary>
    [GeneratedRegex(@"(\b(?:password|passwd|pwd|pin|tokenpin|secret|clientsecret|devicesecret|apikey|api_key|accesstoken|access_token|refreshtoken|refresh_token|privatekey|private_key|connectionstring|registrationkey|email|username|user)\s*[=:]\s*)(?!\*\*\*)([^\s;,&""']+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex PasswordAssignmentRegex();

    /// <summary>
    /// Tokens need at least 12 characters.
    /// </summary>
    [GeneratedRegex(@"((?:Authorization|Bearer|Device)\s*:?\s+)([A-Za-z0-9\-._~+/=]{12,})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex BearerTokenRegex();

    /// <summary>
    /// Case-sensitive, unlike the others.
    /// </summary>
    [GeneratedRegex(@"\bEGK1\.[A-Za-z0-9_\-=]{8,}", RegexOptions.CultureInvariant)]
    public static partial Regex Egk1TokenRegex();

    /// <summary>
    /// The final domain part needs at least two letters.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\b", RegexOptions.CultureInvariant)]
    public static partial Regex EmailAddressRegex();
}
