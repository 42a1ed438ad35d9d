/*
 * Lists installed printers, first from a WMI Win32_Printer query and then adding queues that
 * .NET's PrinterSettings sees but WMI missed. Merge drops blank names, keeps one entry per name
 * ignoring case, and sorts the default first and the rest alphabetically. A failure in either
 * source is swallowed, so the other's results still come back.
 */
using System.Drawing.Printing;
using System.Management;

namespace ZenvaLix.Desktop;

public sealed record PrinterInfo(
    string Name,
    string DriverName,
    string PortName,
    bool IsDefault,
    string Source);

public sealed class PrinterInventory
{
    public static IReadOnlyList<PrinterInfo> Merge(IEnumerable<PrinterInfo> printers)
    {
        // WMI entries are added first, so when two entries share a name, First keeps the WMI one.
        // For example, "Caja" and "caja" collapse into that first entry.
        return printers
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<PrinterInfo> Read()
    {
        // Neither source exists off Windows, so the caller gets an empty list instead of an
        // exception.
        if (!OperatingSystem.IsWindows())
            return Array.Empty<PrinterInfo>();

        var found = new List<PrinterInfo>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, DriverName, PortName, Default FROM Win32_Printer");
            using var printers = searcher.Get();
            foreach (ManagementBaseObject obj in printers)
                using (obj)
                {
                    found.Add(new PrinterInfo(
                        obj["Name"]?.ToString() ?? "(sin nombre)",
                        obj["DriverName"]?.ToString() ?? "(sin driver)",
                        obj["PortName"]?.ToString() ?? "(sin puerto)",
                        obj["Default"] is bool d && d,
                        "WMI Win32_Printer"));
                }
        }
        catch
        {
            // Sin WMI quedan las colas que ve .NET más abajo.
        }

        try
        {
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                if (!found.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                    found.Add(new PrinterInfo(name, "No disponible", "No disponible", false, "Colas de la sesión Windows"));
            }
        }
        catch
        {
            // Se devuelve lo que WMI haya encontrado.
        }

        return Merge(found);
    }
}
