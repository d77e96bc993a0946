/*
 * Builds a PDF form XObject that draws a text-style widget: a white box with a grey border,
 * clipped to its interior, showing the field's value. For list fields it shows a window of options
 * instead, with the selected option highlighted. Text is laid out with WPF FormattedText in Arial,
 * flattened into outline geometry and written as path fill operators, so the stream needs no font
 * resources. The new dictionary is added to the document's objects and returned for the caller to
 * attach.
 */
using PdfSharp.Pdf;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace SynoDex;

internal static class FormAppearance
{
    /// <summary>
    /// Invariant culture with at most four decimals keeps a dot separator in stream numbers; 3.0
    /// becomes 3 and 12.34567 becomes 12.3457.
    /// </summary>
    private static string Number(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// An explicit size is clamped to 4–72; otherwise the box height less 6 is clamped to 4–12, so
    /// a 14-high box gets 8 and a 30-high box gets 12.
    /// </summary>
    internal static double FontSize(FormFieldModel field, FormWidget widget) =>
        field.FontSize > 0 ? Math.Clamp(field.FontSize, 4, 72) : Math.Clamp(widget.Rectangle.Height - 6, 4, 12);

    internal static PdfDictionary Create(PdfDocument pdf, FormFieldModel field, FormWidget widget)
    {
        var rect = widget.Rectangle;
        double width = rect.Width, height = rect.Height;
        StringBuilder commands = new();
        // Fills the background white, strokes a 0.5-wide grey border inset by a quarter unit, then
        // clips to a rectangle inset by 1 and sets black fill for the text.
        commands.Append($"/Tx BMC\nq\n1 1 1 rg 0 0 {Number(width)} {Number(height)} re f\n");
        commands.Append($"0.6 G 0.5 w 0.25 0.25 {Number(Math.Max(0, width - 0.5))} {Number(Math.Max(0, height - 0.5))} re S\n");
        commands.Append($"1 1 {Number(Math.Max(0, width - 2))} {Number(Math.Max(0, height - 2))} re W n\n0 g\n");
        double size = FontSize(field, widget);
        if (field.Kind == FormFieldKind.List)
        {
            double rowHeight = size * 1.35;
            int selected = field.Options.FindIndex(option => option.Export == field.Value);
            // visible is the number of rows that fit, and first scrolls the list so the selection
            // ends up as the last visible row. With height 40 and size 10, rowHeight is 13.5 and
            // visible is 2; selection 4 gives first 3. With no match FindIndex returns -1 and
            // first is 0.
            int visible = Math.Max(1, (int)((height - 4) / rowHeight)), first = Math.Max(0, selected - visible + 1);
            // /TI stores the top index so the field's scroll position matches the rows drawn.
            field.Dictionary.Elements.SetInteger("/TI", first);
            for (int index = first; index < Math.Min(field.Options.Count, first + visible); index++)
            {
                // y counts downward from the top as in WPF layout; the highlight and AppendText
                // convert it to PDF's upward axis using the box height.
                double y = 2 + (index - first) * rowHeight;
                if (index == selected) commands.Append($"0.8 0.9 1 rg 1 {Number(height - y - rowHeight)} {Number(width - 2)} {Number(rowHeight)} re f 0 g\n");
                AppendText(commands, field.Options[index].Display, width, height, y, size, false, 0);
            }
        }
        else
        {
            // A combo shows the display text of the option whose export value matches, falling
            // back to the raw value.
            string display = field.Kind == FormFieldKind.Combo ? field.Options.FirstOrDefault(option => option.Export == field.Value)?.Display ?? field.Value : field.Value;
            AppendText(commands, display, width, height, 2, size, field.Multiline, field.Alignment);
        }
        commands.Append("Q\nEMC\n");
        PdfDictionary appearance = new(pdf);
        appearance.Elements.SetName("/Type", "/XObject");
        appearance.Elements.SetName("/Subtype", "/Form");
        appearance.Elements.SetInteger("/FormType", 1);
        appearance.Elements["/BBox"] = new PdfLiteral($"[0 0 {Number(width)} {Number(height)}]");
        appearance.Elements["/Resources"] = new PdfDictionary(pdf);
        appearance.CreateStream(Encoding.ASCII.GetBytes(commands.ToString()));
        pdf.Internals.AddObject(appearance);
        return appearance;
    }

    /// <summary>
    /// Lays out value from (2, y) in top-down coordinates and appends its outline as one filled
    /// path; single-line values have line breaks replaced with spaces and are limited to one line.
    /// </summary>
    private static void AppendText(StringBuilder commands, string value, double width, double height, double y, double size, bool multiline, int alignment)
    {
        if (value.Length == 0) return;
        if (!multiline) value = value.Replace('\r', ' ').Replace('\n', ' ');
        // An alignment of 2 maps to right, 1 to center and any other value to left.
        FormattedText text = new(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), size, Brushes.Black, 1)
        {
            MaxTextWidth = Math.Max(1, width - 4),
            TextAlignment = alignment == 2 ? TextAlignment.Right : alignment == 1 ? TextAlignment.Center : TextAlignment.Left,
            MaxLineCount = multiline ? int.MaxValue : 1,
            Trimming = TextTrimming.None
        };
        // Flattening with a 0.01 tolerance turns curves into straight pieces, so only line and
        // polyline segments are handled below.
        var geometry = text.BuildGeometry(new Point(2, y)).GetFlattenedPathGeometry(0.01, ToleranceType.Absolute);
        string Coordinates(Point point)
        {
            // Applies any transform on the geometry, then flips y from WPF's downward axis to
            // PDF's upward one.
            point = geometry.Transform?.Transform(point) ?? point;
            return Number(point.X) + " " + Number(height - point.Y);
        }
        foreach (var figure in geometry.Figures)
        {
            commands.Append(Coordinates(figure.StartPoint)).Append(" m\n");
            foreach (var segment in figure.Segments)
                if (segment is System.Windows.Media.PolyLineSegment poly)
                    foreach (var point in poly.Points) commands.Append(Coordinates(point)).Append(" l\n");
                else if (segment is System.Windows.Media.LineSegment line) commands.Append(Coordinates(line.Point)).Append(" l\n");
            if (figure.IsClosed) commands.Append("h\n");
        }
        // All glyph outlines are filled once using the geometry's fill rule, even-odd as f* and
        // nonzero as f.
        commands.Append(geometry.FillRule == System.Windows.Media.FillRule.EvenOdd ? "f*\n" : "f\n");
    }
}
