/*
 * Shows a fixed-size modal window explaining that WireGuard for Windows must be installed. It
 * offers the official download address as a link and as a button, and both open the address
 * through the shell. WireGuardChoice pairs a WireGuardProfile with a display label.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
 /// <summary>
 /// ToString returns the supplied label, so list controls that show items as text display this
 /// label rather than the type name.
 /// </summary>
 internal sealed class WireGuardChoice
 {
  readonly string _text;
  public WireGuardProfile Profile{get;private set;}
  public WireGuardChoice(WireGuardProfile profile,string text){Profile=profile;_text=text;}
  public override string ToString(){return _text;}
 }
 internal sealed class WireGuardRequiredDialog:Form
 {
  public WireGuardRequiredDialog()
  {
   Text="Требуется WireGuard for Windows";ClientSize=new System.Drawing.Size(560,190);FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterParent;
   MaximizeBox=false;Font=new System.Drawing.Font("Segoe UI",9);Ui.ApplyWindowIcon(this);
   Controls.Add(new Label{Text="Для подключения через туннель установи официальный WireGuard for Windows. После установки перезапусти PelmeVia Remote. Настраивать туннель в программе WireGuard не требуется.",Left=20,Top=18,Width=520,Height=58});
   var link=new LinkLabel{Text=WireGuardService.OfficialDownloadUrl,Left=20,Top=84,Width=520,Height=24,TabStop=true};link.LinkClicked+=OpenOfficialSite;Controls.Add(link);
   // The close button is also the CancelButton, so Escape closes the dialog with Cancel.
   Controls.Add(Ui.Button("Открыть официальный сайт",280,135,170,OpenOfficialSite));var close=Ui.Button("Закрыть",460,135,80,(sender,e)=>DialogResult=DialogResult.Cancel);Controls.Add(close);CancelButton=close;
  }
  private void OpenOfficialSite(object sender,EventArgs e)
  {
   // With UseShellExecute the address is passed to the shell, which opens it in the default
   // handler. A failure is shown to the user instead of escaping the click handler.
   try{Process.Start(new ProcessStartInfo{FileName=WireGuardService.OfficialDownloadUrl,UseShellExecute=true});}
   catch(Exception ex){Ui.Error(this,ex);}
  }
  /// <summary>
  /// The LinkLabel event has its own argument type, so this overload adapts it to the shared
  /// handler.
  /// </summary>
  private void OpenOfficialSite(object sender,LinkLabelLinkClickedEventArgs e){OpenOfficialSite(sender,EventArgs.Empty);}
  /// <summary>
  /// The using block disposes the form after the modal dialog returns. The dialog result is
  /// ignored.
  /// </summary>
  public static void ShowRequired(IWin32Window owner){using(var dialog=new WireGuardRequiredDialog())dialog.ShowDialog(owner);}
 }
}
