/*
 * Builds the WPF control for one form field and widget, bound two-way to the FormFieldModel so
 * edits reach the model's Value or Checked at once. Text fields get a TextBox, checkboxes and
 * radios get a toggle scaled inside a bordered Viewbox, and choice fields get a ComboBox or
 * ListBox over the field's options. Any other kind gets a label. The shared tooltip, colours,
 * border and automation name at the end are applied on every path except the toggle path, which
 * returns its own border early.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace SynoDex;

internal static class FormFieldControls
{
    internal static FrameworkElement Create(FormFieldModel field, FormWidget widget)
    {
        // The PropertyChanged trigger writes each keystroke or selection to Value straight away
        // rather than on focus loss, so Changed reflects an edit while the control still has
        // focus.
        var binding = new Binding(nameof(FormFieldModel.Value))
        {
            Source = field,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };
        Control control;
        if (field.Kind == FormFieldKind.Text)
        {
            TextBox text = new()
            {
                IsReadOnly = field.ReadOnly,
                AcceptsReturn = field.Multiline,
                TextWrapping = field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MaxLength = field.MaxLength,
                Padding = new Thickness(1),
                FontFamily = new FontFamily("Arial"),
                FontSize = FormAppearance.FontSize(field, widget),
                VerticalContentAlignment = VerticalAlignment.Top,
                TextAlignment = field.Alignment == 1 ? TextAlignment.Center
                    : field.Alignment == 2 ? TextAlignment.Right : TextAlignment.Left,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden
            };
            text.SetBinding(TextBox.TextProperty, binding);
            control = text;
        }
        else if (field.Kind is FormFieldKind.Checkbox or FormFieldKind.Radio)
        {
            ToggleButton mark;
            if (field.Kind == FormFieldKind.Checkbox)
            {
                mark = new CheckBox();
                mark.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(FormFieldModel.Checked))
                {
                    Source = field,
                    Mode = BindingMode.TwoWay
                });
            }
            else
            {
                // A group name per field key makes the radio widgets of one field exclusive of
                // each other, while radios of different fields stay independent.
                mark = new RadioButton { GroupName = "form-" + field.Key };
                // Radios bind to Value rather than Checked, so each button is checked only when
                // Value equals its own on-state. This lets several widgets with distinct on-states
                // share one field.
                mark.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(FormFieldModel.Value))
                {
                    Source = field,
                    Mode = BindingMode.TwoWay,
                    Converter = new RadioStateConverter(),
                    ConverterParameter = widget.OnState
                });
            }
            mark.IsEnabled = !field.ReadOnly;
            AutomationProperties.SetName(mark, field.Name);
            mark.ToolTip = field.Name + " — " + widget.OnState;
            Border markBorder = new()
            {
                Background = Brushes.White,
                BorderBrush = Brushes.DarkGoldenrod,
                BorderThickness = new Thickness(0.5),
                ToolTip = field.Name + (field.ReadOnly ? " (read-only) " + field.Note : "")
            };
            Viewbox shell = new() { Stretch = Stretch.Uniform };
            shell.Child = mark;
            markBorder.Child = shell;
            // Returning here skips the shared styling below, so the border carries its own tooltip
            // and colours.
            return markBorder;
        }
        else if (field.Kind is FormFieldKind.Combo or FormFieldKind.List)
        {
            System.Collections.Generic.List<FormOption> choices = field.Options.ToList();
            // A stored value that is missing from the options is added as an extra choice so
            // SelectedValue can still match it. For example, Value "X" with options A and B adds
            // an entry that exports "X" and shows "X (existing value)". An empty value adds
            // nothing.
            if (field.Value.Length > 0 && !choices.Any(option => option.Export == field.Value))
                choices.Add(new FormOption(field.Value, field.Value + " (existing value)"));
            Selector selector = field.Kind == FormFieldKind.Combo
                ? new ComboBox { IsEditable = false }
                : new ListBox { SelectionMode = SelectionMode.Single };
            selector.ItemsSource = choices;
            selector.DisplayMemberPath = nameof(FormOption.Display);
            selector.SelectedValuePath = nameof(FormOption.Export);
            // SelectedValuePath is Export, so the bound Value holds the export string, not the
            // display text.
            selector.SetBinding(Selector.SelectedValueProperty, binding);
            selector.IsEnabled = !field.ReadOnly;
            selector.FontFamily = new FontFamily("Arial");
            selector.FontSize = FormAppearance.FontSize(field, widget);
            if (selector is ListBox list)
            {
                list.Padding = new Thickness(0);
                list.Loaded += (_, _) =>
                {
                    // The binding selects the entry before the list has been laid out, so this
                    // scrolls it into view once the list has loaded.
                    if (list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem);
                };
            }
            control = selector;
        }
        else
        {
            control = new Label
            {
                Content = field.Kind == FormFieldKind.Signature
                    ? "Signature (use Sign PDF)" : "Unsupported field",
                FontSize = 8,
                Padding = new Thickness(1)
            };
        }
        control.ToolTip = field.Name + (field.ReadOnly ? " (read-only)" : "") +
            (field.Note.Length > 0 ? "\n" + field.Note : "");
        control.Background = Brushes.White;
        control.Foreground = Brushes.Black;
        control.BorderBrush = Brushes.DarkGoldenrod;
        control.BorderThickness = new Thickness(0.5);
        AutomationProperties.SetName(control, field.Name);
        return control;
    }

    // True exactly when the widget's on-state is selected; checking it writes
    // this widget's on-state into the field value.
    private sealed class RadioStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            Equals(value, parameter);

        /// <summary>
        /// Unchecking returns Binding.DoNothing, so a radio that loses its check leaves Value alone
        /// and the newly checked sibling writes its own on-state.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) =>
            value is true ? parameter : Binding.DoNothing;
    }
}
