/// <summary>Stable SemVer comparison used by update gates.</summary>
internal static class ReleaseInfo
{
    public static string Current
    {
        // A missing build number (-1) becomes 0, so version 1.2 reads as 1.2.0.
        get { var v = typeof(ReleaseInfo).Assembly.GetName().Version!; return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}"; }
    }
    public static Version Parse(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 32 || !Version.TryParse(value, out var version)
            || version.Build < 0 || version.Revision >= 0 || value != $"{version.Major}.{version.Minor}.{version.Build}")
            throw new InvalidDataException("Versão deve usar major.minor.patch, sem sufixos.");
        return version;
    }
    public static bool Supports(string? version, string minimum)
    {
        // A null version counts as 0.0.0, and either string being malformed yields false.
        try { return Parse(version ?? "0.0.0") >= Parse(minimum); }
        catch (InvalidDataException) { return false; }
    }
}
