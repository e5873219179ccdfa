using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace MELVARIO.Domain.Models;

/// <summary>
/// Decodes a downloaded bin into the image the downloader actually writes — pure, so every
/// decision is provable from a raw package byte sequence without a programmer attached.
/// <para>
/// The bin is a single self-describing JSON firmware bundle: it identifies which programmer
/// region it belongs to (its own <c>start_addr</c> member) and supplies the bytes to write
/// (its own <c>image[]</c> member).
/// </para>
/// </summary>
public static class FirmwareBundleDecoder
{
    /// <summary>Start address of the programmer application.</summary>
    public const uint ApplicationStartAddress = 0x08028000;

    /// <summary>Start address of the programmer bootloader.</summary>
    public const uint LoaderStartAddress = 0x08018000;

    /// <summary>
    /// Largest image each region holds. A bundle whose image is larger than the region it
    /// declares would write past it.
    /// </summary>
    public const int MaxApplicationImageBytes = 262_144;

    /// <summary>
    /// The bootloader cap, applied when start_addr names the loader; every other accepted bundle is
    /// held to the application cap.
    /// </summary>
    public const int MaxLoaderImageBytes = 65_536;

    /// <summary>
    /// Only the first 8 × 1024 × 1024 = 8,388,608 bytes are decoded, so an image array running past
    /// that point is reported as not closed.
    /// </summary>
    private const int JsonDecodeLimitBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Reads a bundle from a firmware package. Returns <c>false</c> — with an
    /// <paramref name="error"/> naming precisely what was rejected — whenever the package is
    /// not a bundle this client understands, so a refusal never writes a single byte to the
    /// programmer.
    /// </summary>
    public static bool TryDecode(
        byte[] package,
        [NotNullWhen(true)] out FirmwareImage? image,
        out string error)
    {
        // Cleared before any check so every false return leaves image null, as NotNullWhen(true)
        // promises.
        image = null;

        if (package is null || package.Length == 0)
        {
            error = "The firmware package is empty.";
            return false;
        }

        var text = DecodeText(package);
        var first = FirstNonWhitespace(text);
        if (first < 0 || text[first] != '{')
        {
            error = "The firmware package is not a JSON firmware bundle (it begins with \"" +
                    Preview(text) + "\"). It was NOT written to the programmer.";
            return false;
        }

        // A plain substring test over the whole text, so this key anywhere in the package, even
        // inside a string value, rejects it.
        if (text.Contains("\"bundle_contents\"", StringComparison.Ordinal))
        {
            error = "This is a multi-target firmware bundle, which this client cannot unpack. " +
                    "Publish the single-image file for the programmer instead.";
            return false;
        }

        // Only the first "start_addr" key in the text is read, whatever object it sits in.
        if (!TryReadUInt32Field(text, "start_addr", out var startAddress))
        {
            error = "The firmware bundle does not declare a start address, so there is no way to " +
                    "tell which part of the programmer it is for.";
            return false;
        }

        FirmwareTarget target;
        // Exact match only: an address inside a region but not at its start is refused.
        if (startAddress == ApplicationStartAddress)
        {
            target = FirmwareTarget.Application;
        }
        else if (startAddress == LoaderStartAddress)
        {
            target = FirmwareTarget.Loader;
        }
        else
        {
            error = $"The firmware bundle declares start address 0x{startAddress:X8}, which is " +
                    $"neither the programmer application (0x{ApplicationStartAddress:X8}) nor its " +
                    $"bootloader (0x{LoaderStartAddress:X8}). It was NOT written.";
            return false;
        }

        if (!TryReadImageBytes(text, out var data, out var imageError))
        {
            error = imageError;
            return false;
        }

        // Checked only after the whole array is parsed, so an oversize image is read in full
        // before it is refused.
        var limit = target == FirmwareTarget.Loader ? MaxLoaderImageBytes : MaxApplicationImageBytes;
        if (data.Length > limit)
        {
            error = $"The firmware image is {data.Length:N0} bytes, more than the {limit:N0} bytes " +
                    $"the programmer's {target} region holds. It was NOT written.";
            return false;
        }

        // Results ignored on purpose: a missing or unparsable version stays null, and
        // DeclaredVersion is then null.
        TryReadInt32Field(text, "major_version", out var major);
        TryReadInt32Field(text, "minor_version", out var minor);
        TryReadInt32Field(text, "patch_version", out var patch);

        image = new FirmwareImage(target, data, startAddress, major, minor, patch);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Latin-1 is a straight byte-to-char mapping, so this is lossless whatever the package
    /// actually is and scanning the text is a scan of the bytes exactly.
    /// </summary>
    private static string DecodeText(byte[] package)
    {
        // Bytes past the cap are never seen by any of the scans below.
        var capped = Math.Min(package.Length, JsonDecodeLimitBytes);
        return Encoding.Latin1.GetString(package, 0, capped);
    }

    private static int FirstNonWhitespace(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (!char.IsWhiteSpace(text[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Bounded, printable echo of the start of the package — so the refusal says what the
    /// file actually was.
    /// </summary>
    private static string Preview(string text)
    {
        const int Length = 24;
        var builder = new StringBuilder();
        foreach (var raw in text.AsSpan(0, Math.Min(Length, text.Length)))
        {
            // Anything outside printable ASCII becomes '.', so control bytes never reach the error
            // message.
            builder.Append(raw is >= ' ' and <= '~' ? raw : '.');
        }

        return builder.ToString();
    }

    private static bool TryReadUInt32Field(string text, string name, out uint value)
    {
        value = 0;
        // Hex with 0x or decimal; a value above uint.MaxValue fails instead of wrapping.
        if (TryFindFieldValue(text, name, out var token) &&
            TryParseNumber(token, out var raw) &&
            raw <= uint.MaxValue)
        {
            value = (uint)raw;
            return value == raw;
        }

        return false;
    }

    /// <summary>
    /// Leaves null and returns false for a missing member, an unparsable token, or one above
    /// int.MaxValue.
    /// </summary>
    private static bool TryReadInt32Field(string text, string name, out int? value)
    {
        value = null;
        if (TryFindFieldValue(text, name, out var token) &&
            TryParseNumber(token, out var raw) &&
            raw <= int.MaxValue)
        {
            value = (int)raw;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Value token of a JSON member: the text of <paramref name="name"/>'s value, up to the
    /// next value/element terminator (<c>,</c> <c>]</c> <c>}</c>) or any whitespace. This
    /// scans to the member rather than asking a JSON library, which would need to hold the
    /// whole image.
    /// </summary>
    private static bool TryFindFieldValue(string text, string name, out string token)
    {
        token = string.Empty;

        // Takes the first ordinal occurrence of the quoted name, which can also be a string value
        // spelled the same.
        var key = "\"" + name + "\"";
        var index = text.IndexOf(key, StringComparison.Ordinal);
        if (index < 0)
        {
            return false;
        }

        var i = index + key.Length;
        while (i < text.Length && char.IsWhiteSpace(text[i]))
        {
            i++;
        }

        if (i >= text.Length || text[i] != ':')
        {
            return false;
        }

        i++;
        while (i < text.Length && char.IsWhiteSpace(text[i]))
        {
            i++;
        }

        var start = i;
        while (i < text.Length)
        {
            var c = text[i];
            // A quoted string value keeps its quotes in the token, so TryParseNumber rejects it.
            if (char.IsWhiteSpace(c) || c is ',' or ']' or '}')
            {
                break;
            }

            i++;
        }

        // An empty value such as "start_addr":, counts as absent.
        if (i == start)
        {
            return false;
        }

        token = text[start..i];
        return true;
    }

    private static bool TryParseNumber(string token, out ulong value)
    {
        value = 0;
        if (token.Length == 0)
        {
            return false;
        }

        // Hex needs the 0x or 0X prefix; "0x" alone leaves an empty span, which fails to parse.
        if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return ulong.TryParse(token.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        // Parsed with the invariant culture; no ',' can reach here because it ends the token.
        return ulong.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The bundle's <c>image</c> member → its bytes. Reads one byte token at a time out of
    /// the decoded text and refuses any token that is not a byte.
    /// </summary>
    private static bool TryReadImageBytes(string text, out byte[] data, out string error)
    {
        data = [];
        error = string.Empty;

        const string Key = "\"image\"";
        var index = text.IndexOf(Key, StringComparison.Ordinal);
        if (index < 0)
        {
            error = "The firmware bundle contains no image.";
            return false;
        }

        var i = index + Key.Length;
        // Any run of whitespace and ':' is skipped before the '['.
        while (i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == ':'))
        {
            i++;
        }

        if (i >= text.Length || text[i] != '[')
        {
            error = "The firmware bundle's image is not a byte array.";
            return false;
        }

        i++;
        // Preset to the larger region cap, 262,144, so an application-sized image fills without
        // regrowth.
        var bytes = new List<byte>(MaxApplicationImageBytes);
        var closed = false;

        while (i < text.Length)
        {
            // Commas are skipped like whitespace, so [1,,2] reads as [1,2].
            while (i < text.Length && (char.IsWhiteSpace(text[i]) || text[i] == ','))
            {
                i++;
            }

            if (i < text.Length && text[i] == ']')
            {
                closed = true;
                break;
            }

            var start = i;
            while (i < text.Length)
            {
                var c = text[i];
                if (c == ',' || c == ']' || char.IsWhiteSpace(c))
                {
                    break;
                }

                i++;
            }

            // Only reached at the end of the text, which leaves closed false.
            if (i == start)
            {
                break;
            }

            var token = text[start..i];
            // Each element must be 0–255, decimal or 0x hex; 256 or 0x100 refuses the whole
            // package.
            if (!TryParseNumber(token, out var raw) || raw > byte.MaxValue)
            {
                error = $"The firmware image contains \"{token}\", which is not a byte. " +
                        "It was NOT written to the programmer.";
                return false;
            }

            bytes.Add((byte)raw);
        }

        if (!closed)
        {
            error = "The firmware bundle's image array is not closed — the download is " +
                    "incomplete or corrupt. It was NOT written to the programmer.";
            return false;
        }

        // A well-formed [] is still refused.
        if (bytes.Count == 0)
        {
            error = "The firmware bundle's image is empty.";
            return false;
        }

        data = bytes.ToArray();
        return true;
    }
}

/// <summary>
/// The image a bin download actually writes to the programmer — one contiguous region at
/// one of the two targets, with the start address the bundle declared.
/// </summary>
public sealed record FirmwareImage(
    FirmwareTarget Target,
    byte[] Data,
    uint StartAddress,
    int? Major = null,
    int? Minor = null,
    int? Patch = null)
{
    /// <summary>
    /// Where <see cref="Data"/> is written, derived from the target so the request can never
    /// name the wrong place.
    /// </summary>
    public uint WriteAddress => Target == FirmwareTarget.Loader ? 0x9001_8000u : 0x9002_8000u;

    /// <summary>
    /// Null unless all three parts parsed; each is zero-padded to two digits, e.g. 1, 2, 3 →
    /// "01.02.03".
    /// </summary>
    public string? DeclaredVersion =>
        Major is { } major && Minor is { } minor && Patch is { } patch
            ? $"{major:00}.{minor:00}.{patch:00}"
            : null;
}
