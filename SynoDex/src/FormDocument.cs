/*
 * Loads a PDF's interactive form into an editable list of fields, and writes edited values back
 * into a copy of the original bytes. AcroFormReader.Read maps each widget annotation to its page,
 * then walks the /Fields tree. Each terminal field becomes a FormFieldModel with a path key, a
 * kind, flags and widgets. Anything it cannot edit is marked read-only with a note, or blocks the
 * whole document through BlockedReason. AcroFormWriter.Save re-reads SourceBytes and matches
 * fields by key. It checks and applies each edit, rebuilds text and choice appearances where
 * needed, and replaces the output through a temporary file.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace SynoDex;

internal sealed class FormDocument : IDisposable
{
    internal required PdfDocument Pdf { get; init; }
    internal required byte[] SourceBytes { get; init; }
    internal List<FormFieldModel> Fields { get; } = [];
    internal string BlockedReason { get; set; } = "";
    /// <summary>
    /// Saving needs no blocking reason and at least one editable field with a visible widget; an
    /// empty document or one with only hidden widgets cannot be saved.
    /// </summary>
    internal bool CanSave => BlockedReason.Length == 0 && Fields.Any(item => !item.ReadOnly && item.Widgets.Any(widget => widget.Visible));
    public void Dispose() => Pdf.Dispose();
}

internal static class AcroFormReader
{
    internal const string UnsupportedMessage = "This PDF uses a form type that SynoDex does not currently support.";

    internal static PdfItem Resolve(PdfItem item) => item is PdfReference reference ? reference.Value : item;
    internal static PdfDictionary? Dict(PdfItem item) => Resolve(item) as PdfDictionary;
    internal static PdfArray? Array(PdfItem item) => Resolve(item) as PdfArray;
    /// <summary>
    /// A null item resolves to null and falls to the discard arm, so a missing entry reads as an
    /// empty string; names lose their leading slash, so /Btn becomes Btn.
    /// </summary>
    internal static string Text(PdfItem? item) => Resolve(item!) switch
    {
        PdfString text => text.Value,
        PdfStringObject text => text.Value,
        PdfName name => name.Value.StartsWith('/') ? name.Value[1..] : name.Value,
        PdfNameObject name => name.Value.StartsWith('/') ? name.Value[1..] : name.Value,
        _ => ""
    };
    /// <summary>
    /// Walks from the field up through /Parent links and returns the nearest resolved value for the
    /// key. The identity set stops a looping parent chain, and a missing or non-dictionary parent
    /// ends the walk with null.
    /// </summary>
    internal static PdfItem? Inherited(PdfDictionary field, string key)
    {
        HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
        for (PdfDictionary? node = field; node is not null && seen.Add(node); node = Dict(node.Elements["/Parent"]))
            if (node.Elements.ContainsKey(key))
                return Resolve(node.Elements[key]!);
        return null;
    }
    /// <summary>
    /// Missing or non-integer values read as 0, so absent flags mean no flags set.
    /// </summary>
    internal static int Integer(PdfItem? item) => Resolve(item!) switch { PdfInteger value => value.Value, PdfIntegerObject value => value.Value, _ => 0 };
    internal static bool HasAction(PdfDictionary dictionary) => dictionary.Elements.ContainsKey("/AA") || dictionary.Elements.ContainsKey("/A");

    /// <summary>
    /// The document is opened in Modify mode and stays open in the result, so the caller owns its
    /// disposal; a PDF without /AcroForm yields a form with no fields.
    /// </summary>
    internal static FormDocument Read(byte[] bytes)
    {
        using var source = new MemoryStream(bytes);
        var pdf = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        var result = new FormDocument { Pdf = pdf, SourceBytes = bytes };
        try
        {
            var catalog = pdf.Internals.Catalog;
            var form = Dict(catalog.Elements["/AcroForm"]);
            if (form is null)
                return result;
            var names = Dict(catalog.Elements["/Names"]);
            var open = Dict(catalog.Elements["/OpenAction"]);
            // XFA forms, a non-empty calculation order, document-level JavaScript, catalog actions
            // or a JavaScript open action block saving, but fields are still read for display.
            if (form.Elements.ContainsKey("/XFA") || Array(form.Elements["/CO"])?.Elements.Count > 0 || names?.Elements.ContainsKey("/JavaScript") == true || catalog.Elements.ContainsKey("/AA") || Text(open?.Elements["/S"]) == "JavaScript")
                result.BlockedReason = UnsupportedMessage;
            // Keyed by object identity, so each widget dictionary maps to the index of the page
            // whose /Annots lists it.
            Dictionary<PdfDictionary, int> widgetPages = new(ReferenceEqualityComparer.Instance);
            for (var page = 0; page < pdf.PageCount; page++)
            {
                if (pdf.Pages[page].Elements.ContainsKey("/AA"))
                    result.BlockedReason = UnsupportedMessage;
                PdfArray? annots = Array(pdf.Pages[page].Elements["/Annots"]);
                if (annots is null)
                    continue;
                foreach (var item in annots.Elements)
                    if (Dict(item) is { } annot && Text(annot.Elements["/Subtype"]) == "Widget")
                        widgetPages[annot] = page;
            }
            HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
            var fields = Array(form.Elements["/Fields"]);
            if (fields is not null)
                for (var index = 0; index < fields.Elements.Count; index++)
                    if (Dict(fields.Elements[index]) is { } field)
                        Read(field, "", index.ToString(), 0, result, pdf, form, widgetPages, seen);
            return result;
        }
        catch
        {
            // On any failure the half-built document is disposed before the exception propagates.
            result.Dispose();
            throw;
        }
    }

    private static void Read(PdfDictionary node, string prefix, string key, int depth, FormDocument result, PdfDocument pdf, PdfDictionary form, Dictionary<PdfDictionary, int> widgetPages, HashSet<PdfDictionary> seen)
    {
        // The seen set is shared by the whole walk, so a dictionary reached twice, even from
        // separate branches, blocks the document. This also covers cycles and nesting deeper than
        // 64.
        if (depth > 64 || !seen.Add(node))
        {
            result.BlockedReason = UnsupportedMessage;
            return;
        }
        if (HasAction(node)) result.BlockedReason = UnsupportedMessage;
        var partial = Text(node.Elements["/T"]);
        // Builds the fully qualified name: prefix "a" with partial "b" gives "a.b", and an empty
        // partial name keeps the prefix.
        var name = prefix.Length == 0 ? partial : partial.Length == 0 ? prefix : $"{prefix}.{partial}";
        var kids = Array(node.Elements["/Kids"]);
        var children = kids?.Elements.Select(Dict).Where(child => child is not null).Cast<PdfDictionary>().ToList() ?? [];
        // Kids that are all bare widgets, with no name and no field type, are this field's widget
        // annotations. Any other kids make this node a container, and each kid is read as its own
        // field with a key such as "0/1".
        if (children.Count > 0 && !children.All(child => Text(child.Elements["/Subtype"]) == "Widget" && !child.Elements.ContainsKey("/T") && !child.Elements.ContainsKey("/FT")))
        {
            for (var index = 0; index < children.Count; index++)
                Read(children[index], name, $"{key}/{index}", depth + 1, result, pdf, form, widgetPages, seen);
            return;
        }
        var type = Text(Inherited(node, "/FT"));
        var flags = Integer(Inherited(node, "/Ff"));
        // Button flag 65536 marks push buttons and 32768 radio buttons; choice flag 131072 marks
        // combo boxes.
        FormFieldKind kind = type switch
        {
            "Tx" => FormFieldKind.Text,
            "Btn" when (flags & 65536) != 0 => FormFieldKind.Unsupported,
            "Btn" => (flags & 32768) != 0 ? FormFieldKind.Radio : FormFieldKind.Checkbox,
            "Ch" when (flags & 131072) != 0 => FormFieldKind.Combo,
            "Ch" => FormFieldKind.List,
            "Sig" => FormFieldKind.Signature,
            _ => FormFieldKind.Unsupported
        };
        // Takes the size operand before Tf in the default appearance, so "/Helv 12 Tf 0 g" gives
        // 12. The form-level /DA is the fallback, and with no match the parse fails and the size
        // stays 0.
        var daMatch = Regex.Match(Text(Inherited(node, "/DA") ?? Resolve(form.Elements["/DA"])), @"/[^\s]+\s+([\d.]+)\s+Tf");
        _ = double.TryParse(daMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fontSize);
        FormFieldModel field = new()
        {
            Dictionary = node,
            Key = key,
            Name = name.Length == 0 ? $"Unnamed field {key}" : name,
            Kind = kind,
            ReadOnly = (flags & 1) != 0,
            Multiline = (flags & 4096) != 0,
            MaxLength = Math.Max(0, Integer(Inherited(node, "/MaxLen"))),
            FontSize = fontSize,
            Alignment = Integer(Inherited(node, "/Q") ?? Resolve(form.Elements["/Q"])),
            Value = Text(Inherited(node, "/V"))
        };
        // Text flags 8192, 1048576, 16777216 and 33554432 (password, file select, comb, rich text)
        // and choice flag 2097152 (multiple selection) are not handled, so such fields become
        // read-only.
        if (kind is FormFieldKind.Signature or FormFieldKind.Unsupported || (kind == FormFieldKind.Text && (flags & (8192 | 1048576 | 16777216 | 33554432)) != 0) || (kind is FormFieldKind.Combo or FormFieldKind.List && (flags & 2097152) != 0))
        {
            field.ReadOnly = true;
            field.Note = kind == FormFieldKind.Signature
                ? "Digital signature field. Use Sign PDF for a visible image signature."
                : "This field type is not currently supported.";
        }
        // A signature field holding a signature dictionary blocks saving for the whole document,
        // not just this field.
        if (kind == FormFieldKind.Signature && Inherited(node, "/V") is PdfDictionary)
            result.BlockedReason = "This PDF contains a digital signature. Saving changes to signed PDFs is not currently supported.";
        // Each /Opt entry is either an [export, display] pair or a single string used for both.
        if (Array(Inherited(node, "/Opt")) is { } options)
            foreach (var item in options.Elements)
                if (Array(item) is { } pair && pair.Elements.Count >= 2)
                    field.Options.Add(new FormOption(Text(pair.Elements[0]), Text(pair.Elements[1])));
                else
                    field.Options.Add(new FormOption(Text(item), Text(item)));
        // Without a /V, a single /I entry selects the value by option index; an index outside the
        // options is ignored.
        if ((kind is FormFieldKind.Combo or FormFieldKind.List) && Inherited(node, "/V") is null && Array(Inherited(node, "/I")) is { Elements.Count: 1 } selected)
        {
            var index = Integer(selected.Elements[0]);
            if (index >= 0 && index < field.Options.Count) field.Value = field.Options[index].Export;
        }
        // With no widget kids, the field dictionary is also its only widget.
        PdfDictionary[] widgets = children.Count > 0 ? [.. children] : [node];
        foreach (var widget in widgets)
        {
            if (HasAction(widget)) result.BlockedReason = UnsupportedMessage;
            // Widgets not listed in any page's /Annots are skipped, so the field may end with no
            // widgets.
            if (!widgetPages.TryGetValue(widget, out var page)) continue;
            var widgetFlags = Integer(widget.Elements["/F"]);
            // Rotation 360 reduces to 0, but a negative value such as -90 stays non-zero and makes
            // the field read-only below.
            var rotation = Integer(Dict(widget.Elements["/MK"])?.Elements["/R"]) % 360;
            var rectangle = widget.Elements.GetRectangle("/Rect");
            // Rectangles with zero or negative width or height are dropped.
            if (rectangle.Width <= 0 || rectangle.Height <= 0) continue;
            var placement = PdfPagePlacement.FromPdfRectangle(pdf.Pages[page], rectangle);
            FormWidget item = new()
            {
                Dictionary = widget,
                Page = page,
                Rectangle = rectangle,
                Placement = placement,
                Visible = (widgetFlags & (1 | 2 | 32)) == 0 && placement.IntersectsWith(new Rect(0, 0, 1, 1))
            };
            if (kind is FormFieldKind.Checkbox or FormFieldKind.Radio)
            {
                PdfDictionary? appearance = Dict(Dict(widget.Elements["/AP"])?.Elements["/N"]);
                string[] states = appearance?.Elements.Keys.Where(state => state != "/Off").ToArray() ?? [];
                // A button is editable only with exactly one non-Off state and appearance streams
                // for both Off and that state; the on state is stored without its slash.
                if (states.Length != 1 || Dict(appearance?.Elements["/Off"])?.Stream is null || Dict(appearance?.Elements[states.FirstOrDefault() ?? "/Off"])?.Stream is null)
                {
                    field.ReadOnly = true;
                    field.Note = "The button appearance states are not supported.";
                }
                else item.OnState = states[0][1..];
                // With no field value, the first widget whose /AS is not Off supplies it.
                if (field.Value.Length == 0 && Text(widget.Elements["/AS"]) is { Length: > 0 } state && state != "Off")
                    field.Value = state;
            }
            if (rotation != 0)
            {
                field.ReadOnly = true;
                field.Note = "Individually rotated widgets are not currently editable.";
            }
            field.Widgets.Add(item);
        }
        // Every radio widget must have its own on state, or choosing one would switch on several.
        if (kind == FormFieldKind.Radio && field.Widgets.Select(widget => widget.OnState).Distinct().Count() != field.Widgets.Count)
        {
            field.ReadOnly = true;
            field.Note = "Radio groups with duplicate appearance states are not currently editable.";
        }
        // All checkbox widgets must share one on state, so one value turns them all on.
        if (kind == FormFieldKind.Checkbox && field.Widgets.Select(widget => widget.OnState).Distinct().Count() > 1)
        {
            field.ReadOnly = true;
            field.Note = "Checkbox widgets with different appearance states are not currently editable.";
        }
        if ((kind is FormFieldKind.Checkbox or FormFieldKind.Radio) && field.Value.Length == 0)
            field.Value = "Off";
        if ((kind is FormFieldKind.Combo or FormFieldKind.List) && field.Options.Count == 0)
        {
            field.ReadOnly = true;
            field.Note = "No supported choice options were found.";
        }
        // Captured after all defaults, such as Off and the /I selection, have been applied.
        field.OriginalValue = field.Value;
        result.Fields.Add(field);
    }
}

internal static class AcroFormWriter
{
    /// <summary>
    /// Edits come from source, but they are written into a fresh copy read from source's original
    /// bytes. Fields are matched by key, so the in-memory document is never saved itself.
    /// </summary>
    internal static void Save(FormDocument source, string output)
    {
        if (!source.CanSave) throw new InvalidOperationException("This document has no supported editable form fields.");
        using var document = AcroFormReader.Read(source.SourceBytes);
        PdfDictionary form = AcroFormReader.Dict(document.Pdf.Internals.Catalog.Elements["/AcroForm"])!;
        // When the form asks viewers to regenerate appearances, every text and choice widget gets
        // a new appearance stream below. The flag is then cleared.
        var regenerate = form.Elements.GetBoolean("/NeedAppearances");
        foreach (var field in source.Fields)
        {
            var fresh = document.Fields.Single(item => item.Key == field.Key);
            if (field.ReadOnly)
            {
                // Any exception in this loop happens before the save, so the output file is left
                // untouched.
                if (field.Changed) throw new InvalidOperationException($"{field.Name} is read-only.");
                continue;
            }
            if (field.Kind == FormFieldKind.Text && field.MaxLength > 0 && field.Value.Length > field.MaxLength)
                throw new InvalidOperationException($"{field.Name} exceeds its maximum length.");
            if (field.Changed && field.Kind is FormFieldKind.Combo or FormFieldKind.List && !field.Options.Any(option => option.Export == field.Value))
                throw new InvalidOperationException($"Choose an existing option for {field.Name}.");
            // A button value must be Off or the on state of one of the field's widgets.
            if ((field.Kind is FormFieldKind.Checkbox or FormFieldKind.Radio) && field.Value != "Off" && !field.Widgets.Any(widget => widget.OnState == field.Value))
                throw new InvalidOperationException($"Invalid button state for {field.Name}.");
            // fresh is what is passed to FormAppearance.Create below, so it takes the value being
            // saved.
            fresh.Value = field.Value;
            if (field.Changed && field.Kind is FormFieldKind.Checkbox or FormFieldKind.Radio)
            {
                // Button values are written as names, and each widget's /AS becomes the value for
                // the widget whose on state matches and Off for the rest.
                fresh.Dictionary.Elements.SetName("/V", "/" + field.Value);
                foreach (var widget in fresh.Widgets)
                    widget.Dictionary.Elements.SetName("/AS", "/" + (widget.OnState == field.Value ? field.Value : "Off"));
            }
            else if (field.Changed)
            {
                fresh.Dictionary.Elements["/V"] = new PdfString(field.Value, PdfStringEncoding.Unicode);
                // When no default appearance exists anywhere, a Helvetica font is added to the
                // form's /DR fonts and given an 11-point /DA. Its resource name gets "1" appended
                // until it is free, for example /SynoDexFormFont1.
                if (AcroFormReader.Inherited(fresh.Dictionary, "/DA") is null && form.Elements["/DA"] is null)
                {
                    var resources = AcroFormReader.Dict(form.Elements["/DR"]) ?? new PdfDictionary(document.Pdf);
                    var fonts = AcroFormReader.Dict(resources.Elements["/Font"]) ?? new PdfDictionary(document.Pdf);
                    var helvetica = "/SynoDexFormFont";
                    while (fonts.Elements.ContainsKey(helvetica)) helvetica += "1";
                    var font = new PdfDictionary(document.Pdf);
                    font.Elements.SetName("/Type", "/Font");
                    font.Elements.SetName("/Subtype", "/Type1");
                    font.Elements.SetName("/BaseFont", "/Helvetica");
                    font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
                    document.Pdf.Internals.AddObject(font);
                    fonts.Elements[helvetica] = font.Reference;
                    resources.Elements["/Font"] = fonts;
                    form.Elements["/DR"] = resources;
                    fresh.Dictionary.Elements.SetString("/DA", $"{helvetica} 11 Tf 0 g");
                }
                if (field.Kind is FormFieldKind.Combo or FormFieldKind.List)
                {
                    // The option check above makes this index non-negative whenever the value
                    // changed.
                    var selected = field.Options.FindIndex(option => option.Export == field.Value);
                    PdfArray indexes = new(document.Pdf);
                    indexes.Elements.Add(new PdfInteger(selected));
                    fresh.Dictionary.Elements["/I"] = indexes;
                }
            }
            if (field.Kind is FormFieldKind.Text or FormFieldKind.Combo or FormFieldKind.List)
                foreach (var widget in fresh.Widgets)
                {
                    var appearance = AcroFormReader.Dict(widget.Dictionary.Elements["/AP"]);
                    // Unchanged widgets keep an existing normal appearance stream unless
                    // regeneration was requested.
                    if (!field.Changed && !regenerate && AcroFormReader.Dict(appearance?.Elements["/N"])?.Stream is not null)
                        continue; // Preserve trusted existing widget appearances.
                    appearance ??= new PdfDictionary(document.Pdf);
                    appearance.Elements["/N"] = FormAppearance.Create(document.Pdf, fresh, widget).Reference;
                    widget.Dictionary.Elements["/AP"] = appearance;
                }
        }
        form.Elements.SetBoolean("/NeedAppearances", false);
        var directory = Path.GetDirectoryName(Path.GetFullPath(output));
        // The temporary file sits in the output's directory. The save is then moved over the
        // output, and the finally block removes the temporary file if the move did not happen.
        var temp = Path.Combine(directory!, $".synodex-form-{Guid.NewGuid():N}.pdf");
        try { document.Pdf.Save(temp); File.Move(temp, output, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
