/*
 * Lets the user open a PDF, preview one page at a time, place overlay objects such as text, dates
 * and images on it, and write the result to a new file. Loading hashes the source and records each
 * page's display size. The rendered preview sets the canvas size, which turns each object's
 * page-relative placement into canvas pixels. Every change to the object list first calls
 * Remember, which snapshots clones for Undo and marks the window dirty. Drags, arrow keys and the
 * text tools edit the selected object and redraw it through UpdateVisual, while RefreshObjects
 * rebuilds every visual for the current page; saving rechecks the hash and hands all objects to
 * PdfEditWriter.
 */
using System.Collections.ObjectModel;using System.Globalization;using System.IO;using System.Security.Cryptography;using System.Linq;using System.Threading;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.Imaging;using Microsoft.Win32;using PdfSharp.Drawing;using PdfSharp.Fonts;using PdfSharp.Pdf;using PdfSharp.Pdf.IO;namespace SynoDex{ public partial class EditPdfWindow : Window { private string? sourcePath; private byte[]? sourceHash; private Size[] pageSizes = []; private int currentPage = -1; private readonly List<EditOverlay> objects = []; private EditOverlay? selected;private readonly List<List<EditOverlay>> history = [];
 private CancellationTokenSource? loading;
 private bool closed;
 private bool updatingControls;
 private bool dirty;
 private int revision;
 internal IReadOnlyList<EditOverlay> Objects => objects;
 internal int CurrentPage => currentPage;
 /// <summary>
 /// On close, closed is set so pending loads stop touching the UI after their awaits, any load is
 /// cancelled, mouse capture is released, and the preview, objects, history and visuals are
 /// dropped.
 /// </summary>
 public EditPdfWindow() { InitializeComponent(); Closing += Window_Closing; Closed += (_, _) => {closed=true;loading?.Cancel();EndGesture();PageImage.Source=null;objects.Clear();history.Clear();visuals.Clear();PageCanvas.Children.Clear();};}
 /// <summary>
 /// Returns true without asking when nothing changed since the last load or save; otherwise only a
 /// Yes answer allows the discard.
 /// </summary>
 private bool ConfirmDiscard() => !dirty || MessageBox.Show(this, "Discard unsaved edits?", "Edit PDF", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
 private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e) { if(!ConfirmDiscard()) e.Cancel=true;}
 /// <summary>
 /// The file is picked before the discard prompt, so cancelling the dialog never asks about unsaved
 /// edits.
 /// </summary>
 private async void OpenPdf_Click(object sender, RoutedEventArgs e) { OpenFileDialog dialog=new() { Filter = "PDF Files (*.pdf)|*.pdf", Title="Open PDF"}; if(dialog.ShowDialog()==true && ConfirmDiscard()) await LoadPdfAsync(dialog.FileName);}
 /// <summary>
 /// Cancels any earlier load and clears the previous document's state. It also bumps revision so
 /// work started against the old document is ignored, then reads the file off the UI thread.
 /// </summary>
 internal async Task LoadPdfAsync(string path)
 {loading?.Cancel();using CancellationTokenSource cancellation=new();loading=cancellation;revision++;sourcePath=null;sourceHash=null;pageSizes=[];objects.Clear();history.Clear();dirty=false;ResetPreview();PdfFileText.Text=Path.GetFileName(path);PdfFileText.ToolTip=path;EditorStatus.Text="Reading PDF…";
 // The stream is hashed, then rewound to 0 before PdfSharp parses it, because hashing reads it to
 // the end; SavePdf compares against this hash. A PDF with zero pages is reported as an error.
 // loading is cleared before LoadPageAsync so that call's cancel of the previous load does not hit
 // this token.
 try {var result=await Task.Run(()=> {using FileStream stream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);byte[] hash=SHA256.HashData(stream);stream.Position=0;using PdfDocument pdf=PdfReader.Open(stream,PdfDocumentOpenMode.Import);return(Hash:hash,Sizes:pdf.Pages.Cast<PdfPage>().Select(PdfPagePlacement.GetDisplaySize).ToArray());},cancellation.Token);cancellation.Token.ThrowIfCancellationRequested();if(closed) return;if(result.Sizes.Length==0) throw new InvalidDataException("The PDF has no pages.");sourcePath=path;sourceHash=result.Hash;pageSizes=result.Sizes;loading=null;await LoadPageAsync(0);}
 catch(OperationCanceledException) {return;} catch(Exception ex){if(!cancellation.IsCancellationRequested) EditorStatus.Text="Unable to open PDF. "+ex.Message; return;} finally
 {if(ReferenceEquals(loading,cancellation)) loading=null;}
 }

 /// <summary>
 /// currentPage becomes -1, so UpdateControls disables adding, navigation, save and undo until a
 /// page finishes rendering.
 /// </summary>
 private void ResetPreview()
 {
     EndGesture();
     currentPage=-1;
     selected=null;
     PageImage.Source=null;
     PageCanvas.Visibility=Visibility.Hidden;
     RefreshObjects();
 }
 internal async Task LoadPageAsync(int index)
 {
     // Same cancel-and-replace pattern as LoadPdfAsync; bumping revision also voids any image add
     // that is still reading.
     loading?.Cancel();using CancellationTokenSource cancellation=new();loading=cancellation;revision++;ResetPreview();EditorStatus.Text="Loading page preview…";
     try
     {
         // Also catches the -1 that PageNumber_Changed passes for unusable text, so the status
         // shows the range, e.g. "Choose a page from 1 to 12."
         if(sourcePath is null || index<0 || index>=pageSizes.Length) throw new InvalidOperationException($"Choose a page from 1 to {pageSizes.Length}.");
         // The token is checked after rendering so a superseded request never replaces a newer
         // preview.
         var rendered=await PdfThumbnailRenderer.RenderPageAsync(await File.ReadAllBytesAsync(sourcePath,cancellation.Token),index,cancellation.Token,1600);var image=rendered.Image;cancellation.Token.ThrowIfCancellationRequested();
         if(closed) return;
         // Image and canvas take the rendered pixel size; UpdateVisual multiplies placements by
         // this size.
         PageImage.Width=PageCanvas.Width=rendered.Size.Width;PageImage.Height=PageCanvas.Height=rendered.Size.Height;
         // updatingControls stops PageNumber_Changed from starting another load when the box is
         // set here.
         PageImage.Source=image;currentPage=index;updatingControls=true;PageNumberBox.Text=(index+1).ToString();updatingControls=false;PageCanvas.Visibility=Visibility.Visible;EditorStatus.Text="Add an object, then drag it into position.";RefreshObjects();
     }catch(OperationCanceledException) {return;}catch(Exception ex){if(!cancellation.IsCancellationRequested)EditorStatus.Text="Unable to preview page. "+ex.Message;return;}finally{if(ReferenceEquals(loading,cancellation))loading=null;}
 }
 /// <summary>
 /// "3" loads index 2. Empty or non-numeric text, and "0", become -1 and fall into the range error.
 /// </summary>
 private async void PageNumber_Changed(object sender, TextChangedEventArgs e) {if(updatingControls||PageCanvas==null||sourcePath==null)return;await LoadPageAsync(int.TryParse(PageNumberBox.Text,out int page)?page-1:-1);}
 private async void Previous_Click(object sender, RoutedEventArgs e) {if(currentPage>0) await LoadPageAsync(currentPage-1);}
 private async void Next_Click(object sender, RoutedEventArgs e) {if(currentPage>=0&&currentPage+1<pageSizes.Length) await LoadPageAsync(currentPage+1);}
 /// <summary>
 /// Stores clones of the objects so later edits cannot alter the snapshot. Only the newest 50 are
 /// kept, dropping the oldest, and callers run it before mutating.
 /// </summary>
 private void Remember() {history.Add(objects.Select(item=>item.Clone()).ToList());if(history.Count>50)history.RemoveAt(0);dirty=true;UndoButton.IsEnabled=true;}
 internal EditOverlay AddObject(EditOverlayKind kind,string? content=null,byte[]? image=null)
 {
     if(currentPage<0) throw new InvalidOperationException("Open a PDF page first.");
     // Content defaults to today's date for Date, placeholder text for Text, and the kind name
     // otherwise.
     EditOverlay item=new() {Kind=kind,Page=currentPage,ImageBytes=image,Content=content??(kind==EditOverlayKind.Date?DateTime.Today.ToString("yyyy-MM-dd"):kind==EditOverlayKind.Text?"Your text":kind.ToString())};
     item.BuildAppearance();Size page=pageSizes[currentPage];
     // Objects start with their natural PDF size, relative to this page.
     double width=kind==EditOverlayKind.Image?0.28:item.NaturalSize.Width/page.Width;
     // Height keeps the natural aspect ratio in page points. On a 612x792 page, a natural size of
     // 100x20 gives width 100/612 ≈ 0.163 and height 0.163*612/792*20/100 ≈ 0.025, which is
     // 20/792. Images instead start at 28% of the page width.
     double height=width*page.Width/page.Height*item.NaturalSize.Height/item.NaturalSize.Width;
     // Each new object on the page shifts 0.03 right and down, cycling every six: the first sits
     // at 0.30, the sixth at 0.45, and the seventh returns to 0.30.
     double offset=0.03*(objects.Count(o=>o.Page==currentPage)%6);item.Placement=EditPlacement.Fit(new Point(0.30+offset,0.30+offset),width,height);
     // If Fit shrank the box, text shrinks by the same ratio; width 0.5 fitted to 0.4 turns 18pt
     // into 14.4pt.
     if(item.IsText)item.FontSize*=item.Placement.Width/width;
     Remember();objects.Add(item);selected=item;RefreshObjects();return item;
 }
 /// <summary>
 /// The button's Tag names the kind. Errors such as no open page appear in the status line.
 /// </summary>
 private void Add_Click(object sender, RoutedEventArgs e) {try{AddObject(Enum.Parse<EditOverlayKind>((string)((Button)sender).Tag));}catch(Exception ex){EditorStatus.Text=ex.Message;}}
 /// <summary>
 /// revision is captured before the await, so an image read that finishes after another PDF or page
 /// has loaded is dropped rather than placed there.
 /// </summary>
 private async void AddImage_Click(object sender, RoutedEventArgs e)
 {OpenFileDialog dialog=new() {Filter="Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"};if(dialog.ShowDialog()!=true)return;int requestedRevision=revision;
  try {byte[] bytes=await File.ReadAllBytesAsync(dialog.FileName);if(closed||requestedRevision!=revision||currentPage<0)return;AddObject(EditOverlayKind.Image,Path.GetFileName(dialog.FileName),bytes);}
  catch(Exception ex){if(!closed)EditorStatus.Text="Unable to add image. "+ex.Message;}}
 /// <summary>
 /// Maps object Id to its Grid on the canvas, for current-page objects only.
 /// </summary>
 private readonly Dictionary<Guid,Grid> visuals=[];
 private void RefreshObjects()
 {
     // Keeps the canvas's first child and removes every later one, which are the object visuals
     // added below.
     EndGesture();visuals.Clear();while(PageCanvas.Children.Count>1)PageCanvas.Children.RemoveAt(PageCanvas.Children.Count-1);
     foreach(var item in objects.Where(item=>item.Page==currentPage))
     {
         // Tag holds the current object; handlers read it at event time because EditText swaps in
         // a new object.
         Grid visual=new() {Background=Brushes.Transparent,Focusable=true,Cursor=System.Windows.Input.Cursors.SizeAll,Tag=item};
         visual.Children.Add(new Image {Source=item.Preview,Stretch=Stretch.Fill,IsHitTestVisible=false});
         // Child order matters: 0 is the preview, 1 the selection border and 2 the resize handle,
         // and UpdateVisual and UpdateSelection find them by index. A lost capture clears the
         // gesture state so later moves are ignored.
         visual.Children.Add(new Border {BorderBrush=Brushes.Teal,BorderThickness=new Thickness(1),IsHitTestVisible=false});var handle=new Border {Width=14,Height=14,Background=Brushes.White,BorderBrush=Brushes.Teal,BorderThickness=new Thickness(2),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,Cursor=System.Windows.Input.Cursors.SizeNWSE,ToolTip="Drag to resize"};visual.Children.Add(handle);visual.MouseLeftButtonDown+=(_,e)=>BeginGesture((EditOverlay)visual.Tag,visual,false,e);handle.MouseLeftButtonDown+=(_,e)=>BeginGesture((EditOverlay)visual.Tag,handle,true,e);visual.MouseMove+=Object_MouseMove;visual.MouseLeftButtonUp+=(_,e)=>{EndGesture();e.Handled=true;};visual.LostMouseCapture+=(_,_)=>{pointerStart=null;captured=null;};visual.KeyDown += Object_KeyDown;PageCanvas.Children.Add(visual);visuals.Add(item.Id,visual);UpdateVisual(item);
     }
     // The list selection is set under updatingControls so ObjectList_Changed does not re-enter
     // SelectObject.
     updatingControls=true;ObjectList.ItemsSource=objects.Where(item=>item.Page==currentPage).ToList();ObjectList.SelectedItem=selected;updatingControls=false;UpdateSelection();UpdateControls();
 }
 /// <summary>
 /// Converts page fractions to canvas pixels; X 0.3 on an 800-pixel canvas puts the left edge at
 /// 240. The handle is capped to the visual's size so it fits tiny objects.
 /// </summary>
 private void UpdateVisual(EditOverlay item) {if(!visuals.TryGetValue(item.Id,out Grid? visual))return;Canvas.SetLeft(visual,item.Placement.X*PageCanvas.Width);Canvas.SetTop(visual,item.Placement.Y*PageCanvas.Height);visual.Width=item.Placement.Width*PageCanvas.Width;visual.Height=item.Placement.Height*PageCanvas.Height;((Image)visual.Children[0]).Source=item.Preview;var handle=(Border)visual.Children[2];handle.MaxWidth=visual.Width;handle.MaxHeight=visual.Height;}
 /// <summary>
 /// An object from another page clears the selection instead.
 /// </summary>
 internal void SelectObject(EditOverlay? item) {selected=item?.Page==currentPage?item:null;updatingControls=true;ObjectList.SelectedItem=selected;updatingControls=false;UpdateSelection();}
 /// <summary>
 /// Only the selected visual shows its border and handle. The font box shows 18 when no object is
 /// selected.
 /// </summary>
 private void UpdateSelection() {foreach(var pair in visuals){bool active=selected?.Id==pair.Key;pair.Value.Children[1].Visibility=active?Visibility.Visible:Visibility.Collapsed;pair.Value.Children[2].Visibility=active?Visibility.Visible:Visibility.Collapsed;}updatingControls=true;TextTools.Visibility=selected?.IsText==true?Visibility.Visible:Visibility.Collapsed;SelectionText.Text=selected==null?"Select an object to edit it.":$"Selected: {selected.Kind}";ContentBox.Text=selected?.IsText==true?selected.Content:"";FontSizeBox.Text=(selected?.FontSize??18).ToString("0.##",CultureInfo.InvariantCulture);BoldBox.IsChecked=selected?.Bold==true;ItalicBox.IsChecked=selected?.Italic==true;updatingControls=false;DeleteButton.IsEnabled=selected!=null;}
 private void UpdateControls()
 {
     // Save needs an open source, a rendered page and at least one object.
     AddTools.IsEnabled=currentPage>=0;PreviousButton.IsEnabled=currentPage>0;NextButton.IsEnabled=currentPage>=0&&currentPage+1<pageSizes.Length;PageCountText.Text=currentPage<0?$"Page — of {pageSizes.Length}":$"Page {currentPage+1} of {pageSizes.Length}";SaveButton.IsEnabled=sourcePath!=null&&objects.Count>0&&currentPage>=0;UndoButton.IsEnabled=history.Count>0&&currentPage>=0;
 }
 private void ObjectList_Changed(object sender, SelectionChangedEventArgs e) {if(!updatingControls)SelectObject(ObjectList.SelectedItem as EditOverlay);}
 private void Page_MouseDown(object sender, MouseButtonEventArgs e) {SelectObject(null);e.Handled=true;}
 private Point? pointerStart;private Rect gestureOrigin;private double gestureFontSize;private bool resizing;private bool gestureRecorded;private UIElement? captured;
 /// <summary>
 /// Records the pointer, placement and font size at the start. Moves measure offsets from these
 /// rather than from the previous move, so steps don't accumulate. The pressed element captures the
 /// mouse so moves keep arriving off the object.
 /// </summary>
 private void BeginGesture(EditOverlay item,UIElement element,bool resize,MouseButtonEventArgs e) {EndGesture();visuals[item.Id].Focus();item=(EditOverlay)visuals[item.Id].Tag;SelectObject(item);pointerStart=e.GetPosition(PageCanvas);gestureOrigin=item.Placement;gestureFontSize=item.FontSize;resizing=resize;gestureRecorded=false;captured=element;element.CaptureMouse();e.Handled=true;}
 /// <summary>
 /// Less than half a pixel of total travel before any change is ignored, so a click only selects.
 /// The first real change calls Remember once, making a whole drag one undo step. Resizing text
 /// from width 0.2 to 0.3 scales its starting 18pt to 27pt.
 /// </summary>
 private void Object_MouseMove(object sender,MouseEventArgs e) {if(pointerStart==null||selected==null||e.LeftButton!=MouseButtonState.Pressed)return;Point current=e.GetPosition(PageCanvas);double dx=current.X-pointerStart.Value.X,dy=current.Y-pointerStart.Value.Y;if(!gestureRecorded&&Math.Abs(dx)+Math.Abs(dy)<.5)return;Rect updated=resizing?EditPlacement.Resize(gestureOrigin,new Size(PageCanvas.Width,PageCanvas.Height),dx,dy):EditPlacement.Move(gestureOrigin,gestureOrigin.X+dx/PageCanvas.Width,gestureOrigin.Y+dy/PageCanvas.Height);if(updated!=selected.Placement){if(!gestureRecorded){Remember();gestureRecorded=true;}selected.Placement=updated;if(resizing&&selected.IsText)selected.FontSize=gestureFontSize*updated.Width/gestureOrigin.Width;UpdateVisual(selected);FontSizeBox.Text=selected.FontSize.ToString("0.##",CultureInfo.InvariantCulture);}e.Handled=true;}
 private void EndGesture() {pointerStart=null;captured?.ReleaseMouseCapture();captured=null;}
 /// <summary>
 /// Each call is a separate undo step.
 /// </summary>
 internal void MoveObject(EditOverlay item,double x,double y) {Remember();item.Placement=EditPlacement.Move(item.Placement,x,y);UpdateVisual(item);}
 /// <summary>
 /// Text font scales by the width ratio, as in a drag.
 /// </summary>
 internal void ResizeObject(EditOverlay item,double dx,double dy) {Remember();var before=item.Placement;item.Placement=EditPlacement.Resize(before,new Size(PageCanvas.Width,PageCanvas.Height),dx,dy);if(item.IsText)item.FontSize*=item.Placement.Width/before.Width;UpdateVisual(item);UpdateSelection();}
 /// <summary>
 /// Ignores non-text items and sizes outside (0, 300], and returns early when nothing changed, so
 /// no empty undo steps are stored. The edit goes to a clone that replaces the original in objects
 /// and in the visual's Tag. Its box keeps the top-left corner, is resized from the new natural
 /// size, and goes through Fit with the same font scaling as AddObject.
 /// </summary>
 internal void EditText(EditOverlay item,string content,double fontSize,bool bold,bool italic) {if(!item.IsText||!double.IsFinite(fontSize)||fontSize<=0||fontSize>300)return;if(item.Content==content&&Math.Abs(item.FontSize-fontSize)<.005&&item.Bold==bold&&item.Italic==italic)return;EditOverlay replacement=item.Clone();replacement.Content=content;replacement.FontSize=fontSize;replacement.Bold=bold;replacement.Italic=italic;replacement.BuildAppearance();Size page=pageSizes[item.Page];var naturalSize=replacement.NaturalSize;double newWidth=naturalSize.Width/page.Width;replacement.Placement=EditPlacement.Fit(item.Placement.Location,newWidth,naturalSize.Height/page.Height);replacement.FontSize*=replacement.Placement.Width/newWidth;Remember();objects[objects.IndexOf(item)]=replacement;selected=replacement;visuals[item.Id].Tag=replacement;UpdateVisual(replacement);updatingControls=true;ObjectList.ItemsSource=objects.Where(o=>o.Page==currentPage).ToList();ObjectList.SelectedItem=replacement;updatingControls=false;}
 private void Content_Changed(object sender,TextChangedEventArgs e) {if(updatingControls||selected?.IsText!=true)return;EditText(selected,ContentBox.Text,selected.FontSize,selected.Bold,selected.Italic);}
 private void Style_Changed(object sender,RoutedEventArgs e) {if(updatingControls||selected?.IsText!=true)return;EditText(selected,selected.Content,selected.FontSize,BoldBox.IsChecked==true,ItalicBox.IsChecked==true);}
 /// <summary>
 /// Invalid text leaves the object unchanged and shows a hint. Either way the box is rewritten with
 /// the object's real size, so "0" reverts to the current value.
 /// </summary>
 private void ApplyFontSize() {if(selected?.IsText!=true)return;if(double.TryParse(FontSizeBox.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out double size)&&size>0&&size<=300)EditText(selected,selected.Content,size,selected.Bold,selected.Italic);else EditorStatus.Text="Enter a font size above 0 and up to 300 points.";FontSizeBox.Text=selected.FontSize.ToString("0.##",CultureInfo.InvariantCulture);}
 private void FontSize_LostFocus(object sender, RoutedEventArgs e) {if(!updatingControls)ApplyFontSize();}
 private void FontSize_KeyDown(object sender,KeyEventArgs e) {if(e.Key==Key.Enter){ApplyFontSize();e.Handled=true;}}
 internal void DeleteSelected() {if(selected==null)return;Remember();objects.Remove(selected);selected=null;RefreshObjects();}
 private void Delete_Click(object sender, RoutedEventArgs e) {DeleteSelected();}
 /// <summary>
 /// Restores and drops the newest snapshot; the window stays dirty even when this returns to the
 /// state as loaded.
 /// </summary>
 internal void Undo() {if(history.Count==0)return;objects.Clear();objects.AddRange(history[^1]);history.RemoveAt(history.Count-1);selected=null;dirty=true;RefreshObjects();}
 private void Undo_Click(object sender, RoutedEventArgs e) {Undo();}
 /// <summary>
 /// Arrow keys move one canvas pixel, or ten with Shift, converted to page fractions; each press is
 /// its own undo step.
 /// </summary>
 private void Object_KeyDown(object sender,KeyEventArgs e) {if(e.Key==Key.Delete){DeleteSelected();e.Handled=true;return;}if(selected==null)return;double step=Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)?10:1;double dx=e.Key==Key.Left?-step:e.Key==Key.Right?step:0,dy=e.Key==Key.Up?-step:e.Key==Key.Down?step:0;if(dx==0&&dy==0)return;MoveObject(selected,selected.Placement.X+dx/PageCanvas.Width,selected.Placement.Y+dy/PageCanvas.Height);e.Handled=true;}
 /// <summary>
 /// Refuses to save if the source's hash differs from the one taken at load. dirty clears only
 /// after PdfEditWriter.Save returns.
 /// </summary>
 internal void SavePdf(string output) {if(sourcePath==null||sourceHash==null)throw new InvalidOperationException("Open a PDF first.");using(FileStream stream=new(sourcePath,FileMode.Open,FileAccess.Read,FileShare.Read))if(!SHA256.HashData(stream).SequenceEqual(sourceHash))throw new InvalidOperationException("The source PDF changed. Reopen it before saving.");PdfEditWriter.Save(sourcePath,output,objects);dirty=false;}
 /// <summary>
 /// Commits any font size still typed in the box before saving.
 /// </summary>
 private void Save_Click(object sender, RoutedEventArgs e)
 {ApplyFontSize();
  // Saving stops here when UsageManager.CanUse returns false.
  if(!UsageManager.CanUse()) {MessageBox.Show(this,"You have used all 3 free operations today.","AlveFen Free Limit",MessageBoxButton.OK,MessageBoxImage.Information);return;}
  SaveFileDialog dialog=new() {Filter="PDF Files (*.pdf)|*.pdf",FileName="Edited.pdf",Title="Save edited PDF"};
  if(dialog.ShowDialog()!=true)return;
  // RecordOperation runs only after SavePdf succeeds, so failed saves and cancelled dialogs are
  // not counted.
  try {SavePdf(dialog.FileName);UsageManager.RecordOperation();EditorStatus.Text="Edited PDF saved. All pages with added objects were included.";MessageBox.Show(this,"Edited PDF saved successfully!","AlveFen",MessageBoxButton.OK,MessageBoxImage.Information);}
  catch(Exception ex){MessageBox.Show(this,"Unable to save PDF.\n\n"+ex.Message,"AlveFen",MessageBoxButton.OK,MessageBoxImage.Error);}
 }
 }
}
