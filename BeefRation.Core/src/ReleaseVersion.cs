/*
 * Compares release version strings. A string that cannot be parsed sorts below any parsable one,
 * and two unparsable strings compare equal. TryParse trims the text, pads a two-part version such
 * as "1.2" to "1.2.0", and keeps only major, minor and build, so a fourth part is ignored. A bare
 * number with no dot does not parse.
 */
namespace BeefRation.Core;

public static class ReleaseVersion
{
    public static int Compare(string left, string right)
    {
        var leftParsed = TryParse(left, out var leftVersion);
        var rightParsed = TryParse(right, out var rightVersion);
        if (!leftParsed && !rightParsed) return 0;
        if (!leftParsed) return -1;
        if (!rightParsed) return 1;
        return leftVersion.CompareTo(rightVersion);
    }
    public static bool IsNewer(string candidate, string current)
        => Compare(candidate, current) > 0;
    public static bool TryParse(string text, out Version version)
    {
        version = new Version(0, 0);
        var normalized = (text ?? "").Trim();
        if (normalized.Length == 0) return false;
        if (normalized.Count(ch => ch == '.') == 1) normalized += ".0";
        if (!Version.TryParse(normalized, out var parsed)) return false;
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }
}
