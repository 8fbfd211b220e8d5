using System;
using System.Text.RegularExpressions;

namespace TelneVia.Services;

/// <summary>
/// Takes out of free text (crash-log tails, exception messages, stack frames, breadcrumbs, the
/// bug form's logs) everything that identifies the person or the PC before it leaves the machine:
/// licence keys, email addresses, the user name in profile paths, this PC's name and user name,
/// tokens and API keys, and IP addresses. What is left still says what went wrong.
/// </summary>
internal static class CrashReportScrubber
{
    // The issued key prefixes are App.LicenseKeyPrefixes (free_, sub_, gift_, found_). A key body
    // has an upper-case letter or a digit, so words such as "sub_processor" in a log line stay.
    private static readonly Regex LicenceKey = new(
        @"\b(free|sub|gift|found)_(?=[a-z]*[A-Z0-9])[A-Za-z0-9]{4,64}\b", RegexOptions.Compiled);

    private static readonly Regex Email = new(
        @"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}", RegexOptions.Compiled);

    // "C:\Users\<name>\" and "/Users/<name>/" keep their shape with the name taken out, as
    // SecurityHelper.SanitizeError writes it.
    private static readonly Regex ProfilePath = new(
        @"([\\/](Users|Documents and Settings)[\\/])[^\\/'""\r\n]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // A labelled secret ("token=…", "api_key: …", "Authorization: Bearer …") loses its value;
    // a bare bearer or JSON web token goes whole.
    private static readonly Regex LabelledSecret = new(
        @"\b(auth_token|access_token|status_token|token|api[_-]?key|apikey|secret|password|pwd|authorization)(""?\s*[:=]\s*""?)(bearer\s+)?[^\s""'&,;]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex BareToken = new(
        @"\bbearer\s+[A-Za-z0-9._~+/=-]{8,}|\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // Assembly versions ("Version=4.0.0.0") look like addresses and are kept.
    private static readonly Regex IPv4 = new(
        @"(?<![\w=]|\d\.)(25[0-5]|2[0-4]\d|1?\d?\d)(\.(25[0-5]|2[0-4]\d|1?\d?\d)){3}(?!\w|\.\d)", RegexOptions.Compiled);
    // Three or more colon-separated hex groups, or any "::" form; times such as 12:30:45 stay.
    private static readonly Regex IPv6 = new(
        @"(?<![\w:])(?=[0-9A-Fa-f:]*::|([0-9A-Fa-f]{1,4}:){3})([0-9A-Fa-f]{0,4}:){2,7}[0-9A-Fa-f]{1,4}(?![\w:])",
        RegexOptions.Compiled);

    /// <summary>The text with every identifying piece replaced by a bracketed word.</summary>
    internal static string Scrub(string s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        // Secrets go first, so a key or email inside a labelled value is not half-replaced.
        s = LabelledSecret.Replace(s, "$1$2[token]");
        s = BareToken.Replace(s, "[token]");
        s = LicenceKey.Replace(s, "$1_[licence key]");
        s = Email.Replace(s, "[email]");
        s = ProfilePath.Replace(s, "$1…");
        s = ReplaceName(s, SafeName(() => Environment.UserName), "[user]");
        s = ReplaceName(s, SafeName(() => Environment.MachineName), "[pc]");
        s = IPv4.Replace(s, "[ip]");
        s = IPv6.Replace(s, "[ip]");
        return s;
    }

    /// <summary>Whole-word, case-insensitive; names under two characters would take out letters
    /// of ordinary words, so they are left.</summary>
    private static string ReplaceName(string s, string name, string with) =>
        name.Length < 2 ? s
            : Regex.Replace(s, @"(?<![\w-])" + Regex.Escape(name) + @"(?![\w-])", with, RegexOptions.IgnoreCase);

    private static string SafeName(Func<string> read)
    {
        try { return (read() ?? "").Trim(); } catch { return ""; }
    }
}
