/*
 * A WPF window that opens a PDF, optionally with a password, and shows its page count and a
 * first-page preview. It then saves a copy with a new password and permission choices, or with
 * protection removed. Loading runs through PdfProtectionService.Load on a worker thread, and
 * saving runs through SavePdf on a worker thread. The methods share state in document,
 * pendingPath, the loading token source and the saving and closed flags. UpdateControls recomputes
 * which controls are enabled from that state after each change. A new load cancels the previous
 * one, and the Closing handler refuses to close the window while a save is running.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
namespace SynoDex; public partial class ProtectPdfWindow:Window{private ProtectionDocument? document;private string? pendingPath;private CancellationTokenSource? loading;private bool closed,saving;internal ProtectionDocument? Document=>document;public ProtectPdfWindow(){InitializeComponent();Closing+=(_,e)=>{if(saving)e.Cancel=true;};Closed+=(_,_)=>{closed=true;loading?.Cancel();document?.Dispose();document=null;ClearPasswords();PreviewImage.Source=null;};}
/// <summary>
/// Clears all five password boxes; this runs on each load, after a successful save and when the
/// window closes.
/// </summary>
void ClearPasswords(){InputPassword.Clear();NewPassword.Clear();ConfirmPassword.Clear();ManagementPassword.Clear();ConfirmManagementPassword.Clear();}
/// <summary>
/// Captures the form's current values; a checkbox counts as set only when IsChecked is exactly
/// true, so null reads as false.
/// </summary>
ProtectionOptions Options()=>new(){RemovePassword=RemoveMode.IsChecked==true,Password=NewPassword.Password,Confirmation=ConfirmPassword.Password,ManagementPassword=ManagementPassword.Password,ManagementConfirmation=ConfirmManagementPassword.Password,AllowPrinting=PrintPermission.IsChecked==true,AllowCopying=CopyPermission.IsChecked==true,AllowChanges=ChangePermission.IsChecked==true,AllowForms=FormPermission.IsChecked==true};
/// <summary>
/// Any error value not listed here falls through to the unreadable or unsupported PDF message.
/// </summary>
static string Message(ProtectionError error)=>error switch{ProtectionError.PasswordRequired=>"This PDF is password protected. Enter its password to unlock it.",ProtectionError.IncorrectPassword=>"The password is incorrect. Try again.",ProtectionError.OwnerRequired=>"This password opens the PDF but cannot change its protection. Enter the management password.",ProtectionError.Signed=>"This PDF is digitally signed. Changing its protection would invalidate the signature.",ProtectionError.SourceChanged=>"The source PDF changed. Open it again before saving.",ProtectionError.SaveFailed=>"Unable to save the PDF. Check disk space and destination permissions.",_=>"This PDF cannot be read. It may be damaged or use unsupported protection."};
void Settings_Changed(object sender,RoutedEventArgs e)=>UpdateControls();
void Password_Changed(object sender,RoutedEventArgs e)=>UpdateControls();
/// <summary>
/// Returns early until initialization has finished, because the change handlers can fire before the
/// named controls exist. Remove mode is offered only for a document that was protected. Save is
/// enabled only when a document is loaded, validation returns an empty string, no save is running
/// and no load is pending.
/// </summary>
void UpdateControls(){if(!IsInitialized||SaveButton==null)return;var options=Options();OptionsPanel.IsEnabled=document!=null&&!saving;RemoveMode.IsEnabled=document?.WasProtected==true;PasswordPanel.Visibility=options.RemovePassword?Visibility.Collapsed:Visibility.Visible;ManagementPanel.Visibility=options.Restricted?Visibility.Visible:Visibility.Collapsed;var validation=document==null?"":options.Validate(document.WasProtected);ValidationText.Text=validation;SaveButton.IsEnabled=document!=null&&validation.Length==0&&!saving&&loading==null;}
private async void Open_Click(object sender,RoutedEventArgs e){var d=new OpenFileDialog(){Filter="PDF Files (*.pdf)|*.pdf",Title="Open PDF"};if(d.ShowDialog()==true)await LoadPdfAsync(d.FileName);}
/// <summary>
/// The password is read and then cleared from its box before pendingPath is reloaded with it.
/// </summary>
private async void Unlock_Click(object sender,RoutedEventArgs e){if(pendingPath==null)return;var pwd=InputPassword.Password;InputPassword.Clear();await LoadPdfAsync(pendingPath,pwd);}
/// <summary>
/// Cancels any earlier load and resets the form before reading the file. pendingPath is kept so
/// that Unlock can retry. The token passed to Task.Run only stops the work from starting, so the
/// check after the await discards a result that arrives after close or cancellation. A failed
/// preview leaves the document usable. The unlock panel appears only for errors that a password can
/// resolve. The inner finally clears loading only when it still holds this call's source, so a
/// superseded load never re-enables the controls of its successor.
/// </summary>
internal async Task LoadPdfAsync(string path,string? password=null){loading?.Cancel();var cancellation=new CancellationTokenSource();try{loading=cancellation;document?.Dispose();document=null;pendingPath=path;ClearPasswords();ProtectMode.IsChecked=true;PrintPermission.IsChecked=CopyPermission.IsChecked=ChangePermission.IsChecked=FormPermission.IsChecked=true;PreviewImage.Source=null;PreviewText.Text="First-page preview · The original PDF is kept unchanged";UnlockPanel.Visibility=Visibility.Collapsed;FileText.Text=Path.GetFileName(path);PageCountText.Text="";StatusText.Text="Reading PDF…";SettingsPanel.IsEnabled=false;UpdateControls();try{var loaded=await Task.Run(()=>PdfProtectionService.Load(path,password),cancellation.Token);if(closed||cancellation.IsCancellationRequested){loaded.Dispose();return;}document=loaded;PageCountText.Text=$"{loaded.PageCount} {(loaded.PageCount==1?"page":"pages")}";StatusText.Text=loaded.WasProtected?"PDF unlocked. Choose a new password or Remove Password.":"Choose a password, then Save As.";var unprotectedBytes=loaded.UnprotectedBytes.ToArray();try{var thumbnail=await PdfThumbnailRenderer.RenderAsync(unprotectedBytes,0,cancellation.Token,1200);if(!closed&&!cancellation.IsCancellationRequested)PreviewImage.Source=thumbnail;}catch(OperationCanceledException){}catch{if(!cancellation.IsCancellationRequested)PreviewText.Text="Preview unavailable. You can still save this PDF.";}}catch(OperationCanceledException){}catch(ProtectionException ex){if(closed||cancellation.IsCancellationRequested)return;StatusText.Text=Message(ex.Error);UnlockPanel.Visibility=ex.Error==ProtectionError.PasswordRequired||ex.Error==ProtectionError.IncorrectPassword||ex.Error==ProtectionError.OwnerRequired?Visibility.Visible:Visibility.Collapsed;}catch{if(!closed&&!cancellation.IsCancellationRequested)StatusText.Text="Unable to open PDF.";}finally{if(ReferenceEquals(loading,cancellation)){loading=null;if(!closed){SettingsPanel.IsEnabled=true;UpdateControls();}}}}finally{cancellation?.Dispose();}}
/// <summary>
/// Throws when no document is loaded.
/// </summary>
internal void SavePdf(string output,ProtectionOptions options){if(document==null)throw new InvalidOperationException("Open a PDF first.");PdfProtectionService.Save(document,output,options);}
/// <summary>
/// Validation is repeated before the dialog opens. For example, report.pdf gets the suggested name
/// report_protected.pdf. Setting saving before the await blocks a second click and a close. Usage
/// is recorded and passwords are cleared only after a successful save, so a failed save keeps the
/// user's entries.
/// </summary>
private async void Save_Click(object sender,RoutedEventArgs e){if(document==null||saving)return;var options=Options();if(options.Validate(document.WasProtected).Length>0){UpdateControls();return;}if(!UsageManager.CanUse()){MessageBox.Show(this,"You have used all 3 free operations today.","AlveFen Free Limit",MessageBoxButton.OK,MessageBoxImage.Information);return;}var dialog=new SaveFileDialog(){Filter="PDF Files (*.pdf)|*.pdf",Title="Save PDF",FileName=Path.GetFileNameWithoutExtension(document.SourcePath)+(options.RemovePassword?"_unprotected.pdf":"_protected.pdf")};if(dialog.ShowDialog()!=true)return;saving=true;SettingsPanel.IsEnabled=false;UpdateControls();StatusText.Text="Saving PDF…";try{await Task.Run(()=>SavePdf(dialog.FileName,options));UsageManager.RecordOperation();StatusText.Text=options.RemovePassword?"PDF saved without password protection.":"Password-protected PDF saved.";ClearPasswords();MessageBox.Show(this,StatusText.Text,"AlveFen",MessageBoxButton.OK,MessageBoxImage.Information);}catch(ProtectionException ex){StatusText.Text=Message(ex.Error);}catch(InvalidOperationException ex){StatusText.Text=ex.Message;}catch{StatusText.Text="Unable to complete the operation. Check the saved file and destination.";}finally{saving=false;SettingsPanel.IsEnabled=true;UpdateControls();}}
}
