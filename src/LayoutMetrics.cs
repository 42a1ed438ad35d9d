namespace ZenvaLix.Desktop;

/// <summary>Layout arithmetic for MainForm, kept apart so it can be checked without a window.</summary>
public static class LayoutMetrics
{
    /// <summary>Narrower than this (at 96 dpi) the sidebar shows glyphs only.</summary>
    private const int CompactBelow = 1000;

    public static bool IsCompact(int width, int dpi) => width < Scale(CompactBelow, dpi);

    /// <summary>A length designed at 96 dpi, at this dpi.</summary>
    public static int Scale(int value, int dpi) => (int)Math.Round(value * dpi / 96d);

    /// <summary>The names of items outside the container or overlapping another item.</summary>
    public static IReadOnlyList<string> BoundsProblems(Rectangle container, IReadOnlyList<(string Name, Rectangle Bounds)> items)
    {
        var problems = new List<string>();
        for (var i = 0; i < items.Count; i++)
        {
            if (!container.Contains(items[i].Bounds))
                problems.Add($"{items[i].Name} queda fuera de la ventana");
            for (var j = i + 1; j < items.Count; j++)
            {
                var overlap = Rectangle.Intersect(items[i].Bounds, items[j].Bounds);
                if (overlap.Width > 0 && overlap.Height > 0)
                    problems.Add($"{items[i].Name} se superpone con {items[j].Name}");
            }
        }
        return problems;
    }
}
