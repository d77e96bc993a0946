/*
 * Loads a PDF, previews one page at a time and lets the user set up a watermark, page numbers and
 * header/footer text that are laid out as marks over the pages. Settings controls call Changed,
 * which marks the window dirty and restarts a short timer. The timer's tick runs RefreshMarks,
 * which reads every control into PdfMarkSettings, asks PdfMarkLayout for the marks and draws the
 * current page's marks on the canvas. File loads and page loads share one cancellation source in
 * `loading`, so a newer load cancels an older one and its late results are dropped. Saving
 * rebuilds the marks once more and hands them to PdfMarksWriter.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace SynoDex;

public partial class PdfMarksWindow : Window
{
    private PdfMarksDocument? document;
    private byte[]? imageBytes;
    /// <summary>
    /// Cancellation source of the file or page load in progress, or null when idle. RefreshMarks
    /// keeps Save disabled while it is set.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Each Changed restarts this timer, so the marks are rebuilt 180 ms after the last edit rather
    /// than once per keystroke.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer refresh = new()
    { Interval = TimeSpan.FromMilliseconds(180) };
    /// <summary>
    /// -1 means no page is shown. RefreshMarks does nothing in that state.
    /// </summary>
    private int currentPage = -1;
    private bool dirty;
    /// <summary>
    /// Starts true so control events raised inside InitializeComponent are ignored. ResetSettings
    /// sets it again to mute the events caused by its own assignments.
    /// </summary>
    private bool updating = true;
    /// <summary>
    /// `saving` blocks closing and keeps Save disabled. `closed` tells pending async loads to
    /// discard their results.
    /// </summary>
    private bool saving, closed;
    internal IReadOnlyList<PdfMark> Marks => marks;
    internal int CurrentPage => currentPage;
    internal PdfMarksDocument? Document => document;
    /// <summary>
    /// Holds the marks for every page, not just the current one, and is replaced on each
    /// RefreshMarks.
    /// </summary>
    private List<PdfMark> marks = [];
    public PdfMarksWindow()
    {
        InitializeComponent();
        updating = false;
        refresh.Tick += (_, _) => { refresh.Stop(); RefreshMarks(); };
        // Closing is refused while a save runs or when the user declines to discard changes.
        Closing += (_, e) => { if (saving || !ConfirmDiscard()) e.Cancel = true; };
        Closed += (_, _) =>
        {
            closed = true;
            refresh.Stop();
            // Cancelling lets an awaited page render end instead of filling a closed window.
            loading?.Cancel();
            document = null;
            marks.Clear();
            imageBytes = null;
            PageImage.Source = null;
            PageCanvas.Children.Clear();
        };
    }
    /// <summary>
    /// Returns true at once when nothing is unsaved; otherwise only a Yes answer allows the
    /// discard.
    /// </summary>
    private bool ConfirmDiscard() => !dirty || MessageBox.Show(this, "Discard unsaved page mark settings?",
        "Page Marks", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    private void Changed()
    {
        if (updating || closed || !IsInitialized) return;
        // Edits count as unsaved only once a document is open.
        dirty = document is not null;
        // Save stays disabled until the timed refresh has rebuilt the marks from the new values.
        SaveButton.IsEnabled = false;
        refresh.Stop(); refresh.Start();
    }
    private void Text_Changed(object sender, TextChangedEventArgs e) => Changed();
    private void Option_Changed(object sender, RoutedEventArgs e) => Changed();
    private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => Changed();
    private void Combo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (updating || !IsInitialized) return;
        // Index 1 and 2 pick shorter formats; any other index, including -1, gives the full "of
        // {total}" format. Setting the text raises Text_Changed, which only restarts the timer
        // again.
        if (sender == NumberPreset)
            NumberFormat.Text = NumberPreset.SelectedIndex switch
            { 1 => "Page {page}", 2 => "{page}", _ => "Page {page} of {total}" };
        // The first watermark position gets a -45 degree rotation and every other position gets 0.
        if (sender == WatermarkPosition) Rotation.Text = WatermarkPosition.SelectedIndex == 0 ? "-45" : "0";
        Changed();
    }
    /// <summary>
    /// The item text with its spaces removed is parsed as an enum name, e.g. "Top Left" becomes
    /// "TopLeft". A text that matches no name throws, and RefreshMarks then shows its generic
    /// message.
    /// </summary>
    private static MarkPosition Position(ComboBox box) => Enum.Parse<MarkPosition>(Selected(box).Replace(" ", ""));
    private static double Number(TextBox box, string label)
    {
        // Parsing uses the current culture and rejects NaN and infinity. The message reaches
        // ValidationText through RefreshMarks.
        if (!double.TryParse(box.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value))
            throw new InvalidOperationException("Enter a valid " + label + ".");
        return value;
    }
    private MarkRange Range(ComboBox mode, TextBox text) => new(Selected(mode), text.Text);
    private static string Selected(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
    private PdfMarkSettings Settings()
    {
        bool watermark = WatermarkEnabled.IsChecked == true, numbers = NumbersEnabled.IsChecked == true,
            header = HeaderEnabled.IsChecked == true;
        int start = 1;
        // The start number is parsed only when numbering is on; otherwise it stays 1.
        if (numbers && !int.TryParse(StartNumber.Text, out start))
            throw new InvalidOperationException("Enter a whole-number starting value.");
        // Sizes, width and rotation are parsed only for enabled sections and otherwise fall back
        // to fixed defaults, so bad text in a disabled section does not block. Margin is always
        // parsed. The 0–100 slider becomes a fraction, e.g. 25 gives 0.25.
        return new PdfMarkSettings
        {
            Watermark = watermark, WatermarkText = WatermarkText.Text, ImageWatermark = WatermarkType.SelectedIndex == 1,
            ImageBytes = imageBytes, WatermarkFontSize = watermark ? Number(WatermarkSize, "watermark font size") : 48,
            ImageWidth = watermark ? Number(ImageWidth, "image width") : 180,
            Opacity = OpacitySlider.Value / 100, Rotation = watermark ? Number(Rotation, "rotation") : 0,
            WatermarkPosition = Position(WatermarkPosition), WatermarkRange = Range(WatermarkMode, WatermarkRange),
            Numbers = numbers, NumberRange = Range(NumberMode, NumberRange), StartNumber = start,
            NumberFormat = NumberFormat.Text, NumberFontSize = numbers ? Number(NumberSize, "page-number font size") : 12,
            NumberPosition = Position(NumberPosition), HeaderFooter = header, HeaderRange = Range(HeaderMode, HeaderRange),
            Headers = [HeaderLeft.Text, HeaderCenter.Text, HeaderRight.Text], Footers = [FooterLeft.Text, FooterCenter.Text, FooterRight.Text],
            HeaderFontSize = header ? Number(HeaderSize, "header/footer font size") : 12, Margin = Number(MarginBox, "margin")
        };
    }
    internal void RefreshMarks()
    {
        refresh.Stop();
        // Keeps the first canvas child and removes the mark images added after it.
        marks.Clear();
        while (PageCanvas.Children.Count > 1) PageCanvas.Children.RemoveAt(PageCanvas.Children.Count - 1);
        SaveButton.IsEnabled = false;
        // With no document or no shown page, the marks stay empty and Save stays disabled.
        if (document is null || currentPage < 0) return;
        try
        {
            // Build returns marks for all pages; only those on the current page are drawn below.
            marks = PdfMarkLayout.Build(document.Sizes, Settings(), currentPage,
                Path.GetFileName(document.Path), document.Date);
            foreach (var mark in marks.Where(mark => mark.Page == currentPage))
            {
                // Placement is a fraction of the page size, e.g. X = 0.1 on a 600-wide canvas puts
                // the image at left 60.
                Image image = new()
                {
                    Source = mark.Preview, Width = mark.Placement.Width * PageCanvas.Width,
                    Height = mark.Placement.Height * PageCanvas.Height, Stretch = Stretch.Fill, IsHitTestVisible = false
                };
                Canvas.SetLeft(image, mark.Placement.X * PageCanvas.Width);
                Canvas.SetTop(image, mark.Placement.Y * PageCanvas.Height);
                PageCanvas.Children.Add(image);
            }
            ValidationText.Text = "";
            StatusText.Text = $"{marks.Count(mark => mark.Page == currentPage)} marks on this page · {marks.Select(mark => mark.Page).Distinct().Count()} pages marked. Text is reduced when necessary to fit.";
            // Save is enabled only when no save or load is running and at least one mark exists.
            SaveButton.IsEnabled = !saving && loading is null && marks.Count > 0;
        }
        catch (Exception ex)
        {
            // Clearing here keeps SavePdf from writing marks built from earlier settings. Only
            // InvalidOperationException messages are shown as written.
            marks.Clear();
            ValidationText.Text = ex is InvalidOperationException ? ex.Message : "Unable to prepare marks. Check the selected image and settings.";
        }
    }
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Filter = "PDF Files (*.pdf)|*.pdf", Title = "Open PDF"
        };
        // The file is chosen first, and unsaved changes are confirmed only if a file was picked.
        if (dialog.ShowDialog() == true && ConfirmDiscard()) await LoadPdfAsync(dialog.FileName);
    }
    internal async Task LoadPdfAsync(string path)
    {
        loading?.Cancel();
        refresh.Stop();
        var cancellation = new CancellationTokenSource();
        try
        {
            loading = cancellation;
            document = null;
            currentPage = -1;
            dirty = false;
            marks.Clear();
            ResetPreview();
            FileText.Text = Path.GetFileName(path);
            StatusText.Text = "Reading PDF…";
            PdfMarksDocument opened;
            try
            {
                // The token only stops the task from starting. Load itself ignores it, so the
                // result is checked against `closed` and cancellation afterwards.
                opened = await Task.Run(() => PdfMarksDocument.Load(path), cancellation.Token);
                if (closed || cancellation.IsCancellationRequested) return;
                document = opened;
                // `loading` is cleared before LoadPageAsync so the page load can install its own
                // source without cancelling this one.
                loading = null;
                // ResetSettings mutes change events, so loading a file starts from default
                // settings with nothing unsaved.
                ResetSettings();
                dirty = false;
                await LoadPageAsync(0);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Errors are reported only if this load is still the current one and the window is
                // open.
                if (!cancellation.IsCancellationRequested && !closed) StatusText.Text = ex is InvalidOperationException
                    ? ex.Message
                    : "Unable to open PDF. It may be damaged or unsupported.";
                return;
            }
            finally
            {
                // A newer load may already have replaced `loading`; only this load's own source is
                // cleared.
                if (ReferenceEquals(loading, cancellation)) loading = null;
            }
        }
        finally
        {
            // Disposes the source after the inner finally has dropped it from `loading`.
            using (cancellation) { }
        }
    }
    private void ResetPreview()
    {
        PageCanvas.Visibility = Visibility.Hidden;
        PageImage.Source = null;
        while (PageCanvas.Children.Count > 1) PageCanvas.Children.RemoveAt(PageCanvas.Children.Count - 1);
        // The settings tabs stay disabled until a page preview is ready.
        Tabs.IsEnabled = false;
        PreviousButton.IsEnabled = NextButton.IsEnabled = SaveButton.IsEnabled = false;
        PageText.Text = "Page — of —";
        ValidationText.Text = "";
    }
    internal async Task LoadPageAsync(int index)
    {
        // Page loads share `loading` with file loads, so starting one cancels any render or read
        // still running.
        loading?.Cancel();
        var cancellation = new CancellationTokenSource();
        try
        {
            loading = cancellation;
            ResetPreview();
            // With no current page, any refresh during the render does nothing.
            currentPage = -1;
            BitmapImage? image;
            try
            {
                // An invalid index goes to the bare catch below, which shows the generic preview
                // message rather than this text.
                if (document is null || index < 0 || index >= document.Sizes.Length)
                    throw new InvalidOperationException("Choose a valid page.");
                image = (await PdfThumbnailRenderer.RenderPageAsync(document.Bytes, index, cancellation.Token,
                    1600)).Image;
                if (closed || cancellation.IsCancellationRequested) return;
                currentPage = index;
                // The canvas takes the page's size from the document, so the fractional placements
                // in RefreshMarks map onto it.
                PageCanvas.Width = PageImage.Width = document.Sizes[index].Width;
                PageCanvas.Height = PageImage.Height = document.Sizes[index].Height;
                PageImage.Source = image;
                PageCanvas.Visibility = Visibility.Visible;
                Tabs.IsEnabled = true;
                PageText.Text = $"Page {index + 1} of {document.Sizes.Length}";
                PreviousButton.IsEnabled = index > 0; NextButton.IsEnabled = index + 1 < document.Sizes.Length;
                // Cleared before RefreshMarks so that Save can become enabled.
                loading = null;
                RefreshMarks();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                if (!closed && !cancellation.IsCancellationRequested) StatusText.Text = "Unable to preview this PDF page. This reader may not support its PDF version.";
                return;
            }
            finally
            {
                if (ReferenceEquals(loading, cancellation)) loading = null;
            }
        }
        finally
        {
            using (cancellation) { }
        }
    }
    private async void Previous_Click(object sender, RoutedEventArgs e)
    { if (currentPage > 0) await LoadPageAsync(currentPage - 1); }
    private async void Next_Click(object sender, RoutedEventArgs e)
    { if (document is not null && currentPage + 1 < document.Sizes.Length) await LoadPageAsync(currentPage + 1); }
    private void Image_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Filter = "PNG or JPEG (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", Title = "Choose watermark image"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            byte[] bytes = File.ReadAllBytes(dialog.FileName);
            // Building the overlay's appearance checks that the image can be read. If it throws,
            // the previous image bytes are kept.
            EditOverlay image = new() { Kind = EditOverlayKind.Image, ImageBytes = bytes };
            image.BuildAppearance();
            imageBytes = bytes;
            ImageText.Text = Path.GetFileName(dialog.FileName);
            // These assignments raise their own change events; the explicit Changed ensures a
            // refresh even if neither value changed.
            WatermarkType.SelectedIndex = 1;
            WatermarkEnabled.IsChecked = true;
            Changed();
        }
        catch { MessageBox.Show(this, "Unable to open this image. Choose a valid PNG or JPEG.", "Page Marks", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
    /// <summary>
    /// ResetSettings mutes change events, so Changed is called to mark the reset as unsaved, and
    /// RefreshMarks shows the result at once.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e) { ResetSettings(); Changed(); RefreshMarks(); }
    private void ResetSettings()
    {
        updating = true;
        WatermarkEnabled.IsChecked = NumbersEnabled.IsChecked = HeaderEnabled.IsChecked = false;
        WatermarkType.SelectedIndex = WatermarkPosition.SelectedIndex = NumberPosition.SelectedIndex = NumberPreset.SelectedIndex = WatermarkMode.SelectedIndex = HeaderMode.SelectedIndex = NumberMode.SelectedIndex = 0;
        WatermarkText.Text = "CONFIDENTIAL"; WatermarkSize.Text = "48"; ImageWidth.Text = "180"; OpacitySlider.Value = 25; Rotation.Text = "-45";
        WatermarkRange.Clear(); NumberRange.Clear(); HeaderRange.Clear(); StartNumber.Text = "1"; NumberSize.Text = HeaderSize.Text = "12"; NumberFormat.Text = "Page {page} of {total}"; MarginBox.Text = "24";
        HeaderLeft.Clear(); HeaderCenter.Clear(); HeaderRight.Clear(); FooterLeft.Clear(); FooterCenter.Clear(); FooterRight.Clear();
        imageBytes = null; ImageText.Text = "No image selected"; updating = false;
    }
    internal void SavePdf(string output)
    {
        // Rebuilds from the current controls even if a timed refresh is still pending.
        // RefreshMarks catches its own errors, so a failure shows up here as an empty mark list.
        RefreshMarks();
        if (document is null || marks.Count == 0) throw new InvalidOperationException("Choose valid page markings before saving.");
        PdfMarksWriter.Save(document, output, marks);
        dirty = false;
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (document is null || !SaveButton.IsEnabled) return;
        // UsageManager.CanUse decides whether saving may go ahead; RecordOperation runs only after
        // a successful save.
        if (!UsageManager.CanUse())
        {
            System.Windows.MessageBox.Show(this,
                "You have used all 3 free operations today.",
                "AlveFen Free Limit");
            return;
        }
        SaveFileDialog dialog = new()
        { Filter = "PDF Files (*.pdf)|*.pdf", FileName = Path.GetFileNameWithoutExtension(document.Path) + "_marked.pdf" };
        if (dialog.ShowDialog() != true) return;
        // `saving` blocks closing and keeps Save disabled while the write runs on the UI thread.
        saving = true; SettingsPanel.IsEnabled = false;
        try { SavePdf(dialog.FileName);
            UsageManager.RecordOperation();
            StatusText.Text = "Marked PDF saved successfully."; MessageBox.Show(this, StatusText.Text, "AlveFen"); }
        catch (Exception ex) { MessageBox.Show(this, ex is InvalidOperationException ? ex.Message : "Unable to save PDF. Check the destination and available disk space.", "AlveFen", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { saving = false; SettingsPanel.IsEnabled = true; RefreshMarks(); }
    }
}
