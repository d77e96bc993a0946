namespace SynoDex;

/// <summary>
/// The kind of an interactive form field.
/// </summary>
internal enum FormFieldKind
{
    Text,
    Checkbox,
    Radio,
    Combo,
    List,
    Signature,
    /// <summary>
    /// Holds fields of any kind other than those listed above.
    /// </summary>
    Unsupported
}
