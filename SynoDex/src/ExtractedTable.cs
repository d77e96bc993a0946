/*
 * Holds one recognized table's rows, page span and column boundaries, plus a one-line label for
 * export.
 */
namespace SynoDex;

/// <summary>A recognized table for export.</summary>
internal sealed record ExtractedTable(string Name, List<string[]> Rows, int FirstPage, int LastPage, double[] Boundaries)
{
    public string Label => $"{Name} · pages {FirstPage}–{LastPage} · {Rows.Count} rows × {Rows[0].Length} columns";
}
