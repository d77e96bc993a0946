/*
 * Checks an update manifest that arrives as JSON bytes and turns it into a release record, and can
 * write a record back out in the same seven-field JSON shape. Parse caps the byte count, requires
 * exactly the expected field names, and checks the fixed schema, product and architecture values.
 * It then requires a strict three-part version that is newer than the running version and, if one
 * was announced, equal to it. Last it checks that the installer URL is the one rebuilt from that
 * version and that the size and hex SHA-256 are in range.
 */
using System.Globalization;
using System.Text.Json;

namespace SynoDex;

internal sealed record InstallerRelease(Version Version, Uri Url, long Bytes, string Sha256)
{
    internal const int MaximumManifestBytes = 16 * 1024;
    internal const long MaximumInstallerBytes = 256L * 1024 * 1024;

    internal static Version ParseVersion(string? value)
    {
        // A null value becomes an empty string, which splits into one part and fails the count
        // test. Each part must be 1 to 9 ASCII digits with no leading zero, so "2.4" and "2.04.1"
        // are rejected, and int.Parse cannot overflow.
        string[] parts = (value ?? "").Split('.');
        if (parts.Length != 3 || parts.Any(p => p.Length is < 1 or > 9 || p.Length > 1 && p[0] == '0' || p.Any(c => !char.IsAsciiDigit(c))))
            throw new InvalidDataException("The update version is invalid.");
        // Revision is set to 0 so the comparison with the four-part floor in Parse is like for
        // like.
        return new Version(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture), 0);
    }

    internal static InstallerRelease Parse(byte[] bytes, Version current, Version? announced = null)
    {
        if (bytes.Length > MaximumManifestBytes) throw new InvalidDataException("The update manifest is too large.");
        // The manifest is one flat object, so a depth limit of 3 is enough for valid input and
        // stops deeply nested input early.
        using var json = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 3 });
        var root = json.RootElement;
        string[] expected = ["schemaVersion","product","version","architecture","installerUrl","bytes","sha256"];
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid update manifest.");
        string[] names = root.EnumerateObject().Select(p => p.Name).ToArray();
        // JsonDocument keeps duplicate property names, so the name count, the distinct-name check
        // and the presence of every expected name together mean exactly these seven fields and no
        // others.
        if (names.Length != expected.Length || names.Distinct(StringComparer.Ordinal).Count() != names.Length || expected.Any(n => !names.Contains(n, StringComparer.Ordinal)))
            throw new InvalidDataException("Invalid update manifest fields.");
        // GetInt32 and GetString throw rather than return a default when a field has the wrong
        // JSON kind, so a mistyped field also fails here.
        if (root.GetProperty("schemaVersion").GetInt32() != 1 || root.GetProperty("product").GetString() != "AlveFen" || root.GetProperty("architecture").GetString() != "x64")
            throw new InvalidDataException("This update is not for AlveFen x64.");
        Version parsed = ParseVersion(root.GetProperty("version").GetString());
        Version floor = new(current.Major, current.Minor, Math.Max(0, current.Build), Math.Max(0, current.Revision));
        if (parsed <= floor || announced is not null && parsed != announced)
            throw new InvalidDataException("The update is older than this installation or the release information has changed. Restart AlveFen to check again.");
        // The URL is rebuilt from the parsed version, and the manifest must match it character for
        // character. For 2.4.1 it ends in "AlveFen-2.4.1-win-x64-setup.exe".
        var expectedUri = $"https://www.alvefen.example/downloads/AlveFen-{parsed.ToString(3)}-win-x64-setup.exe";
        if (root.GetProperty("installerUrl").GetString() != expectedUri)
            throw new InvalidDataException("The installer URL is not trusted.");
        long length = root.GetProperty("bytes").GetInt64();
        string checksum = root.GetProperty("sha256").GetString() ?? "";
        // The size must be 1 byte to 256 MiB, and the digest must be exactly 64 hex characters of
        // either case.
        if (length <= 0 || length > MaximumInstallerBytes || checksum.Length != 64 || checksum.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("Invalid installer size or SHA-256.");
        // The digest is stored in uppercase, whatever case the manifest used.
        return new InstallerRelease(parsed, new Uri(expectedUri), length, checksum.ToUpperInvariant());
    }

    internal byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        schemaVersion = 1,
        product = "AlveFen",
        version = Version.ToString(3),
        architecture = "x64",
        installerUrl = Url.AbsoluteUri,
        bytes = Bytes,
        sha256 = Sha256
    });

    internal static readonly Uri ManifestUri = new("https://www.alvefen.example/updates/installer-v1.json");
}
