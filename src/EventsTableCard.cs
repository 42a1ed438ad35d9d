namespace ZenvaLix.Desktop;

/// <summary>
/// The card that holds the read-only events grid of the observation page, with its columns fitted
/// to the card's width.
/// </summary>
public sealed class EventsTableCard : Panel
{
    /// <summary>Design widths at 96 dpi; Detalle takes what is left.</summary>
    private static readonly (string Header, int Width)[] Columns =
        [("Hora", 80), ("Mesa", 70), ("Tipo", 150), ("Efectivo", 95), ("Tarjeta", 95), ("Cajas", 60), ("Detalle", 240)];

    private readonly double _scale;

    public DataGridView Grid { get; }

    public EventsTableCard(double scale)
    {
        _scale = scale;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        BorderStyle = BorderStyle.FixedSingle;
        Margin = new Padding(5, 10, 5, 10);
        Padding = new Padding(12);
        MinimumSize = new Size(0, 160);
        Grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.Vertical,
        };
        foreach (var (header, _) in Columns)
            Grid.Columns.Add(header.ToLowerInvariant(), header);
        foreach (DataGridViewColumn column in Grid.Columns)
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
        Controls.Add(Grid);
        Grid.SizeChanged += (_, _) => SizeColumns();
    }

    /// <summary>
    /// Fits the columns to the grid's width: design widths when they fit, otherwise shrunk in
    /// proportion but never below what the header needs; Detalle fills the rest.
    /// </summary>
    public void SizeColumns()
    {
        var available = Grid.ClientSize.Width - (Grid.Controls.OfType<VScrollBar>().Any(s => s.Visible) ? SystemInformation.VerticalScrollBarWidth : 0) - 2;
        if (available <= 0) return;
        var desired = Columns.Select(c => (int)Math.Round(c.Width * _scale)).ToArray();
        var factor = Math.Min(1d, available / (double)desired.Sum());
        var used = 0;
        for (var i = 0; i < Columns.Length - 1; i++)
        {
            var column = Grid.Columns[i];
            column.Width = Math.Max(HeaderWidth(column), (int)(desired[i] * factor));
            used += column.Width;
        }
        var last = Grid.Columns[Columns.Length - 1];
        last.Width = Math.Max(HeaderWidth(last), available - used);
    }

    /// <summary>The grid, or columns, that do not fit in the card.</summary>
    public IReadOnlyList<string> LayoutProblems()
    {
        var problems = new List<string>();
        if (!ClientRectangle.Contains(Grid.Bounds) || Grid.Width <= 0 || Grid.Height <= 0)
            problems.Add("tabla de eventos fuera de su tarjeta");
        var right = 0;
        foreach (DataGridViewColumn column in Grid.Columns)
        {
            if (column.Width < HeaderWidth(column))
                problems.Add($"columna {column.HeaderText} recortada");
            right += column.Width;
        }
        if (right > Grid.ClientSize.Width)
            problems.Add("columnas de eventos más anchas que la tabla");
        return problems;
    }

    private static int HeaderWidth(DataGridViewColumn column) =>
        column.GetPreferredWidth(DataGridViewAutoSizeColumnMode.ColumnHeader, true);
}
