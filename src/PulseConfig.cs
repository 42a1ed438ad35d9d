namespace ZenvaLix.Desktop;

/// <summary>
/// The drawer settings a cashier saved.
/// </summary>
public sealed record PulseConfig(
    string Target,
    string ProfileId,
    string CustomHex,
    string ConfirmedTarget,
    string ConfirmedCommandHex,
    int IdCaja,
    bool AutoEnabled,
    string DestinationKey = "",
    string? ConfirmedDestinationKey = null,
    int ConfirmedIdCaja = 0,
    string? DirectTarget = null,
    string? ConfirmedDirect = null)
{
    /// <summary>The command this cashier's profile names, or null when it cannot be built.</summary>
    public byte[]? Command => DrawerProfiles.Resolve(ProfileId, CustomHex);

    /// <summary>
    /// Whether this printer and command were put to the physical test and confirmed. The
    /// confirmation is tied to the exact printer text and the exact command, so changing
    /// either one asks for the test again instead of silently opening on an untested setup.
    /// </summary>
    public bool PrinterConfirmed
    {
        get
        {
            // Read once; Command parses the hex again on every access.
            var command = Command;
            // Example: for a confirmed "escpos-pin2" the stored hex must be "1B700019FA" exactly,
            // in uppercase, as Convert.ToHexString writes it.
            return command is not null
                && !string.IsNullOrWhiteSpace(ConfirmedTarget)
                && string.Equals(ConfirmedTarget, Target, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ConfirmedCommandHex, Convert.ToHexString(command), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Whether the direct printer target was confirmed together with the current command.
    /// </summary>
    public bool DirectConfirmed
    {
        get
        {
            // A null command never confirms, whatever stamps are saved.
            var command = Command;
            return command is not null
                && DrawerTransport.IsDirect(DirectTarget)
                && string.Equals(ConfirmedDirect, DirectStamp(DirectTarget!, command), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The one stamp for a direct printer, target AND command included.</summary>
    public static string DirectStamp(string target, byte[] command)
        => target.Trim() + "|" + Convert.ToHexString(command);

    /// <summary>
    /// Why automatic opening is off, or null when it is on.
    /// </summary>
    public string? AutoBlockReason =>
        !PrinterConfirmed
            ? "Falta la prueba manual confirmada de esta impresora y comando."
            : string.IsNullOrEmpty(DestinationKey)
                ? "Escriba servidor, base y usuario de esta caja y repita la prueba."
                : IdCaja <= 0
                    ? "Indique el IdCaja que cobra y repita la prueba."
                    : Confirmed ? null : "Cambió el destino o la caja: repita la prueba manual.";

    /// <summary>
    /// Whether the SAME destination AND register the test was confirmed on are still in
    /// effect, on top of the confirmed printer and command.
    /// </summary>
    public bool Confirmed =>
        PrinterConfirmed
            && !string.IsNullOrEmpty(DestinationKey)
            && string.Equals(ConfirmedDestinationKey, DestinationKey, StringComparison.Ordinal)
            && IdCaja > 0 && ConfirmedIdCaja == IdCaja;
}
