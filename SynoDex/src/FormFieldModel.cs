using System.ComponentModel;
using System.Windows;
using PdfSharp.Pdf;

namespace SynoDex;

internal sealed record FormOption(string Export, string Display);

internal sealed class FormWidget
{
    internal required PdfDictionary Dictionary { get; init; }
    internal required int Page { get; init; }
    internal required PdfSharp.Pdf.PdfRectangle Rectangle { get; init; }
    internal required Rect Placement { get; init; }
    /// <summary>
    /// Name of the non-Off appearance state without the leading slash; stays "Off" when the button
    /// appearance is unusable.
    /// </summary>
    internal string OnState { get; set; } = "Off";
    internal bool Visible { get; init; } = true;
}

// A field as presented to the user: checkbox and radio widgets sharing a name
// form one logical field (PDF §12.7.4.2), addressed and edited as one.
internal sealed class FormFieldModel : INotifyPropertyChanged
{
    internal required PdfDictionary Dictionary { get; init; }
    internal required string Key { get; init; }
    public required string Name { get; init; }
    public required FormFieldKind Kind { get; init; }
    public bool ReadOnly { get; set; }
    public string Note { get; set; } = "";
    internal List<FormWidget> Widgets { get; } = [];
    public List<FormOption> Options { get; } = [];
    internal bool Multiline { get; init; }
    internal int MaxLength { get; init; }
    internal double FontSize { get; init; }
    internal int Alignment { get; init; }
    internal string OriginalValue { get; set; } = "";
    private string value = "";

    // The effective stored value: text content, the exported option of a
    // selection field, or the on-state name of a checkbox/radio field ("Off"
    // when nothing is selected).
    public string Value
    {
        get => value;
        set
        {
            // Null is stored as empty, so Value is never null.
            value ??= "";
            if (this.value == value) return;
            this.value = value;
            OnPropertyChanged();
            // Checked is derived from Value, so its change is raised too.
            OnPropertyChanged(nameof(Checked));
        }
    }

    public bool Checked
    {
        get => Widgets.Any(widget => widget.OnState == Value && Value != "Off");
        // Checking takes the first widget's on-state; with no widgets the value stays "Off".
        set => Value = value ? Widgets.FirstOrDefault()?.OnState ?? "Off" : "Off";
    }
    /// <summary>
    /// True when the current value differs from OriginalValue.
    /// </summary>
    internal bool Changed => Value != OriginalValue;
    public string Label => $"{Name} ({Kind}){(ReadOnly ? " — read-only" : "")}";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new(name));
}
