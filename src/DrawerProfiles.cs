using System.Globalization;

namespace ZenvaLix.Desktop;

/// <summary>
/// A drawer trigger, called a "profile". These are the ESC/POS pulse commands, the ESC/POS
/// real-time pulse and the Star line-mode BEL, all chosen by the user because no single
/// command covers every printer.
/// </summary>
/// <remarks>
/// <br/>*<c>ESC p m t1 t2</c>, <c>m</c> is 0 or 1 depending on the drawer kick connector, and
///   <c>t1</c>/<c>t2</c> set the ON and OFF times.
/// <br/>*<c>DLE DC4</c> is the real-time form of the pulse.
/// <br/>When none of these fits, the user may enter the command as hex.
/// </remarks>
public static class DrawerProfiles
{
    /// <summary>Identifier of the user-entered hex command.</summary>
    public const string CustomId = "personalizado";

    /// <summary>
    /// The cap bounds a custom command to 16 tokens; a 17th token makes ParseHex return null rather
    /// than truncate.
    /// </summary>
    private const int MaxCustomBytes = 16;

    /// <summary>Every profile in the order the picker offers.</summary>
    public static readonly IReadOnlyList<DrawerProfile> All =
    [
        // Defaults: connector 1 and a modest pulse.
        new("escpos-pin2", "ESC/POS, conector 1 (Epson y compatibles)",
            [0x1B, 0x70, 0x00, 0x19, 0xFA]),
        new("escpos-pin5", "ESC/POS, conector 2 (pin 5)",
            [0x1B, 0x70, 0x01, 0x19, 0xFA]),
        new("escpos-largo", "ESC/POS, pulso largo (térmicas genéricas)",
            [0x1B, 0x70, 0x00, 0x64, 0xFF]),
        new("escpos-tiempo-real", "ESC/POS tiempo real (DLE DC4)",
            [0x10, 0x14, 0x01, 0x00, 0x05]),
        new("star-bel", "Star, modo línea (BEL)", [0x07]),
    ];

    /// <summary>Resolves a saved profile id to its command, or null when it is unknown.</summary>
    /// <remarks><c>personalizado</c> parses the user's hex instead of a fixed sequence.</remarks>
    public static byte[]? Resolve(string profileId, string? customHex)
    {
        // Ordinal, so only the exact lowercase id picks the hex path; "Personalizado" falls
        // through to the fixed list and comes back null.
        if (string.Equals(profileId, CustomId, StringComparison.Ordinal))
        {
            return ParseHex(customHex);
        }

        // An unknown or stale saved id yields null, which makes PrinterConfirmed false and blocks
        // automatic opening.
        return All.FirstOrDefault(p => p.Id == profileId)?.Command;
    }

    /// <summary>
    /// Parses a space-separated hex string such as <c>1B 70 00</c>. Returns null when the
    /// text is empty, has a bad token, or is longer than <see cref="MaxCustomBytes"/> bytes.
    /// </summary>
    public static byte[]? ParseHex(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // A null separator array splits on any whitespace, so tabs and repeated spaces between
        // bytes are accepted.
        var tokens = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        // Example: "1B 70 00 19 FA" gives five tokens and five bytes.
        if (tokens.Length == 0 || tokens.Length > MaxCustomBytes)
        {
            return null;
        }

        var bytes = new byte[tokens.Length];
        for (var i = 0; i < tokens.Length; i++)
        {
            // Every byte takes exactly two hex digits, so "1B" and "1b" pass but "1" and
            // "ZZ" do not. A lenient parse would let a typo send a different command.
            if (tokens[i].Length != 2 ||
                !byte.TryParse(tokens[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
            {
                // One bad token rejects the whole command; no partial array is ever returned.
                return null;
            }
        }

        return bytes;
    }
}

/// <summary>One drawer command as the cashier sees it.</summary>
public sealed record DrawerProfile(string Id, string Name, byte[] Command);
