/*
 * Three export and import dialogs. The selection dialog lists cloned connections so that each root
 * is followed by its direct children. It keeps two lists of ids whose positions match the list
 * rows. Checking a root also checks or unchecks its children, and recipient data edited for a row
 * is kept under that row's index. On confirm, the checked rows are cloned, and credentials are
 * stripped from rows with no confirmed recipient data. The profile dialog returns the ids of
 * checked credential profiles, and the conflict dialog returns one of four choices for a clashing
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelmeVia.Licensing;
namespace PelmeVia.Remote
{
 internal sealed class ExportSelectionDialog:Form
 {
  /// <summary>
  /// Set while code changes check states itself, so that OnConnectionCheck ignores the ItemCheck
  /// events those changes raise instead of cascading again.
  /// </summary>
  bool _updatingSelection;
  public List<ConnectionEntry> SelectedConnections{get;private set;}
  readonly CheckedListBox _items;
  readonly CheckBox _includeCredentials;
  public bool IncludeCredentials{get{return _includeCredentials.Checked;}}
  /// <summary>
  /// Keyed by list row index. The indices stay valid because rows are never added, removed or
  /// reordered after the constructor. A saved draft is reopened on the next edit of the same row.
  /// </summary>
  readonly Dictionary<int,ConnectionEntry> _credentialDrafts=new Dictionary<int,ConnectionEntry>();
  readonly Dictionary<int,List<string>> _credentialSelections=new Dictionary<int,List<string>>();
  readonly Func<IWin32Window,bool> _authorizePasswordReveal;
  /// <summary>
  /// Row indices whose recipient dialog was confirmed with OK. OnOk keeps credentials only for
  /// these rows.
  /// </summary>
  readonly HashSet<int> _configuredRecipients=new HashSet<int>();
  /// <summary>
  /// Index-aligned with the list rows, as is _originalParentIds. A parent id is stored only when
  /// that parent is itself in the list; otherwise null, so the row counts as a root for drawing and
  /// cascading.
  /// </summary>
  readonly List<string> _originalIds=new List<string>();
  readonly List<string> _originalParentIds=new List<string>();
  public ExportSelectionDialog(IEnumerable<ConnectionEntry> connections,Func<IWin32Window,bool> authorizePasswordReveal=null,bool selectAll=false)
  {
   _authorizePasswordReveal=authorizePasswordReveal;
   Text="Выборочный экспорт";ClientSize=new Size(700,500);MinimumSize=new Size(660,470);
   BackColor=Color.FromArgb(239,245,250);ForeColor=Color.FromArgb(24,45,67);
   StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",9F);
   Ui.ApplyWindowIcon(this);
   Controls.Add(new Label{Text="Выбор подключений для экспорта",Left=15,Top=15,Width=670,Height=26,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right});
   Controls.Add(new Label{Text="Основное подключение отмечает дочерние. Лишние дочерние можно снять отдельно.",Left=15,Top=44,Width=670,Height=32,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right});
   // Явно строим иерархию для выбора экспорта: дочерние находим
   // по ParentConnectionId, чтобы главное подключение и его дочерние показывались рядом.
   _items=new HierarchyCheckedListBox(_originalParentIds){Name="ExportConnections",Left=15,
    Top=80,Width=670,Height=270,CheckOnClick=true,IntegralHeight=false,ForeColor=ForeColor,
    Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};
   // The parent-id list was handed to the list box while still empty. It is the same list object
   // that the loop below fills, so drawing sees every entry.
   List<ConnectionEntry> source=connections.ToList();
   HashSet<string> ids=new HashSet<string>(source.Select(c=>c.Id),
    StringComparer.OrdinalIgnoreCase);
   List<ConnectionEntry> ordered=new List<ConnectionEntry>();
   // Roots are entries with no parent id or with a parent missing from the set. Each root is
   // followed by its direct children, sorted by name.
   foreach(ConnectionEntry root in source.Where(c=>String.IsNullOrEmpty(c.ParentConnectionId)
      || !ids.Contains(c.ParentConnectionId))
     .OrderBy(c=>c.Name,StringComparer.CurrentCultureIgnoreCase))
   {
    ordered.Add(root);
    ordered.AddRange(source.Where(c=>String.Equals(c.ParentConnectionId,root.Id,
      StringComparison.OrdinalIgnoreCase)).OrderBy(c=>c.Name,
      StringComparer.CurrentCultureIgnoreCase));
   }
   // Adds whatever the root pass did not place. For example, with A a root, B a child of A and C a
   // child of B, C is neither a root nor a child of a root, so it lands here at the end.
   ordered.AddRange(source.Where(c=>!ordered.Contains(c))
     .OrderBy(c=>c.Name,StringComparer.CurrentCultureIgnoreCase));
   foreach(ConnectionEntry connection in ordered)
   {
    _originalIds.Add(connection.Id);
    // A null parent id is looked up as an empty string, so it is stored as null.
    _originalParentIds.Add(ids.Contains(connection.ParentConnectionId??"")?
      connection.ParentConnectionId:null);
    _items.Items.Add(connection.Clone(true),selectAll);
   }
   // The handler is attached only after filling, so the initial selectAll checks do not cascade to
   // children.
   _items.DisplayMember="Name";_items.ItemCheck+=OnConnectionCheck;
   Controls.Add(_items);
   Button recipient=ExportButton("Данные для получателя…",
     15,360,210,EditRecipient);recipient.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;Controls.Add(recipient);
   Button all=ExportButton("Выбрать все",245,360,125,(x,y)=>SetAllConnections(true));
   all.Name="ExportSelectAll";all.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
   Button none=ExportButton("Снять все",380,360,125,(x,y)=>SetAllConnections(false));
   none.Name="ExportClearAll";none.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
   Controls.AddRange(new Control[]{all,none});
   _includeCredentials=new CheckBox{Text="Включить выбранные данные получателя, WireGuard и ключи",
     Left=15,Top=400,Width=670,Anchor=AnchorStyles.Bottom|AnchorStyles.Left};
   Controls.Add(_includeCredentials);
   Button export=ExportButton(
    "Продолжить",480,452,100,OnOk);
   export.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
   Button cancel=ExportButton(
    "Отмена",590,452,95,(x,y)=>{DialogResult=DialogResult.Cancel;});
   cancel.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
   Controls.AddRange(new Control[]{export,cancel});AcceptButton=export;CancelButton=cancel;
  }
  static Button ExportButton(string text,int left,int top,int width,EventHandler action)
  {
   Button b=Ui.Button(text,left,top,width,action);
   b.FlatStyle=FlatStyle.Flat;b.BackColor=Color.FromArgb(24,45,67);
   b.ForeColor=Color.White;b.FlatAppearance.BorderColor=Color.FromArgb(0,174,204);
   b.FlatAppearance.BorderSize=1;return b;
  }
  /// <summary>
  /// Sets every row directly. The guard stops each change from triggering the child cascade.
  /// </summary>
  void SetAllConnections(bool selected)
  {
   _updatingSelection=true;
   try{for(int index=0;index<_items.Items.Count;index++)_items.SetItemChecked(index,selected);}
   finally{_updatingSelection=false;}
  }
  /// <summary>Explicit check/uncheck of primary connection also checks or unchecks all its children.</summary>
  void OnConnectionCheck(object sender,ItemCheckEventArgs e)
  {
   // ItemCheck fires before the state changes, so e.NewValue is the state being applied. The
   // cascade reaches only rows whose stored parent is this row's id. Those rows are set with the
   // guard on, so grandchildren and parents are never changed.
   if(_updatingSelection||e.CurrentValue==e.NewValue)return;
   _updatingSelection=true;
   try
   {
    for(int index=0;index<_items.Items.Count;index++)
     if(index!=e.Index&&String.Equals(_originalParentIds[index],
       _originalIds[e.Index],StringComparison.OrdinalIgnoreCase))
      _items.SetItemChecked(index,e.NewValue==CheckState.Checked);
   }
   finally{_updatingSelection=false;}
  }
  void EditRecipient(object sender,EventArgs e)
  {
   // Uses the highlighted row, whether or not it is checked.
   int selected=_items.SelectedIndex;
   if(selected<0){MessageBox.Show(this,LanguageManager.Translate(
      "Выберите подключение для настройки данных получателя."),"PelmeVia Remote",
     MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
   // Reopens the previous draft for this row if there is one; otherwise starts from the row's
   // current entry.
   ConnectionEntry current=_credentialDrafts.ContainsKey(selected)?
     _credentialDrafts[selected]:(ConnectionEntry)_items.Items[selected];
   IEnumerable<string> selectedProfiles=_credentialSelections.ContainsKey(selected)?
     _credentialSelections[selected]:null;
   using(ExportConnectionDialog dialog=new ExportConnectionDialog(current,
     _authorizePasswordReveal,false,selectedProfiles))
    if(dialog.ShowDialog(this)==DialogResult.OK)
    {
     _credentialDrafts[selected]=dialog.CredentialDraft;
     _credentialSelections[selected]=dialog.SelectedCredentialIds;
     // The row's check state is saved and restored around replacing the item. The guard keeps the
     // restore from cascading to children.
     bool wasChecked=_items.GetItemChecked(selected);
     _updatingSelection=true;
     try{
      _items.Items[selected]=dialog.Result;
      _items.SetItemChecked(selected,wasChecked);
      _items.SelectedIndex=selected;
     }finally{_updatingSelection=false;}
     // Confirming recipient data also turns on the include option and marks the row, so OnOk keeps
     // its credentials.
     _includeCredentials.Checked=true;_configuredRecipients.Add(selected);
    }
  }
  sealed class HierarchyCheckedListBox:CheckedListBox
  {
   readonly List<string> _parentIds;
   public HierarchyCheckedListBox(List<string> parentIds){_parentIds=parentIds;}
   protected override void OnDrawItem(DrawItemEventArgs e)
   {
    // Skips indices outside the list, such as -1 when the list is empty.
    if(e.Index<0||e.Index>=Items.Count)return;
    bool selected=(e.State&DrawItemState.Selected)!=0;
    Color background=selected?Color.FromArgb(230,245,250):BackColor;
    using(Brush brush=new SolidBrush(background))e.Graphics.FillRectangle(brush,e.Bounds);
    // A row with a stored parent id is indented by one font height. Rows whose parent is outside
    // the list are drawn as roots.
    bool child=!String.IsNullOrEmpty(_parentIds[e.Index]);int indent=child?Font.Height:0;
    // The box is never smaller than 13 pixels. A font height of 15 gives 13, and 20 gives 18.
    int box=Math.Max(13,Font.Height-2);
    Rectangle boxRect=new Rectangle(e.Bounds.Left+3,e.Bounds.Top+
     (e.Bounds.Height-box)/2,box,box);
    ControlPaint.DrawCheckBox(e.Graphics,boxRect,
     GetItemChecked(e.Index)?ButtonState.Checked:ButtonState.Normal);
    // The text starts 6 pixels after the box plus any indent. Its width is clamped at 0 so a
    // narrow row never gets a negative rectangle.
    Rectangle textRect=new Rectangle(boxRect.Right+6+
     indent,e.Bounds.Top,Math.Max(0,e.Bounds.Right-boxRect.Right-8-indent),
     e.Bounds.Height);
    TextRenderer.DrawText(e.Graphics,((ConnectionEntry)Items[e.Index]).Name??"",Font,
     textRect,ForeColor,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|
     TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
    if((e.State&DrawItemState.Focus)!=0)
     ControlPaint.DrawFocusRectangle(e.Graphics,e.Bounds,ForeColor,background);
   }
  }
  void OnOk(object sender,EventArgs e)
  {
   SelectedConnections=new List<ConnectionEntry>();
   // CheckedIndices come in row order, so the export keeps the displayed hierarchy order.
   foreach(int index in _items.CheckedIndices)
   {
    ConnectionEntry connection=((ConnectionEntry)_items.Items[index]).Clone(true);
    // Only rows confirmed in the recipient dialog keep the credentials set by that dialog.
    // IncludeCredentials is a separate flag the caller reads.
    if(!_configuredRecipients.Contains(index))connection.Credentials.Clear();
    SelectedConnections.Add(connection);
   }
   // With nothing checked, a warning is shown and DialogResult stays unset, so the dialog remains
   // open.
   if(SelectedConnections.Count==0)
   {
    MessageBox.Show(this,LanguageManager.Translate("Выберите хотя бы одно подключение."),
     "PelmeVia Remote",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;
   }
   DialogResult=DialogResult.OK;
  }
 }
 internal sealed class SavedExportCredentialsDialog:Form
 {
  readonly ListView _profiles;
  public List<string> SelectedIds{get;private set;}
  public SavedExportCredentialsDialog(IEnumerable<CredentialProfile> profiles,
    IEnumerable<string> selectedIds)
  {
   Text="Сохранённые профили для экспорта";ClientSize=new Size(620,365);
   MinimumSize=new Size(550,320);StartPosition=FormStartPosition.CenterParent;
   Font=new Font("Segoe UI",9F);Ui.ApplyWindowIcon(this);
   Controls.Add(new Label{Text="Отметь один или несколько профилей. В пакет попадут только выбранные данные.",
    Left=15,Top=15,Width=590,Height=35,Anchor=AnchorStyles.Top|
    AnchorStyles.Left|AnchorStyles.Right});
   _profiles=new ListView{Left=15,Top=55,Width=590,Height=250,CheckBoxes=true,
    View=View.Details,FullRowSelect=true,Anchor=AnchorStyles.Top|
    AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};
   _profiles.Columns.Add("Профиль",170);_profiles.Columns.Add("Пользователь",250);
   _profiles.Columns.Add("Тип",130);
   // A null selection pre-checks nothing. Ids are matched without regard to case.
   HashSet<string> selected=new HashSet<string>(selectedIds??new string[0],
    StringComparer.OrdinalIgnoreCase);
   foreach(CredentialProfile profile in profiles)
   {
    // The profile id is kept in Tag and read back when OK is pressed.
    ListViewItem item=new ListViewItem(profile.Label){Tag=profile.Id,
     Checked=selected.Contains(profile.Id)};
    item.SubItems.Add(profile.QualifiedUsername());
    item.SubItems.Add(profile.IsTemporary?"Временный":"Основной");
    _profiles.Items.Add(item);
   }
   Controls.Add(_profiles);
   Button ok=Ui.Button("Выбрать",420,320,85,(x,y)=>{
    // SelectedIds is assigned only here, so it stays null if the dialog is cancelled.
    SelectedIds=_profiles.CheckedItems.Cast<ListViewItem>().Select(
     item=>(string)item.Tag).ToList();DialogResult=DialogResult.OK;});
   ok.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
   Button cancel=Ui.Button("Отмена",520,320,85,(x,y)=>DialogResult=DialogResult.Cancel);
   cancel.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
   Controls.Add(ok);Controls.Add(cancel);AcceptButton=ok;CancelButton=cancel;
  }
 }
 internal sealed class ConflictDialog:Form
 {
  /// <summary>
  /// Holds the default Skip until a button is pressed. Closing the window another way leaves it at
  /// Skip with a result other than OK.
  /// </summary>
  public Choice ResultChoice{get;private set;}
  public ConflictDialog(string name)
  {
   Text="Конфликт импорта";ClientSize=new Size(525,155);FormBorderStyle=FormBorderStyle.FixedDialog;
   StartPosition=FormStartPosition.CenterParent;MaximizeBox=false;MinimizeBox=false;Font=new Font("Segoe UI",9F);
   Ui.ApplyWindowIcon(this);
   Controls.Add(new Label{Text="Подключение «"+name+"» уже существует. Выберите действие:",Left=18,Top=20,Width=490,Height=38});
   Controls.Add(Ui.Button("Пропустить",18,85,100,(x,y)=>Set(Choice.Skip)));
   Controls.Add(Ui.Button("Заменить",128,85,100,(x,y)=>Set(Choice.Replace)));
   Controls.Add(Ui.Button("Создать копию",238,85,120,(x,y)=>Set(Choice.Copy)));
   Controls.Add(Ui.Button("Отмена импорта",368,85,135,(x,y)=>Set(Choice.Cancel)));
  }
  /// <summary>
  /// Every button, including the import-cancel one, closes with DialogResult.OK, so callers must
  /// read ResultChoice to tell the choices apart.
  /// </summary>
  void Set(Choice choice){ResultChoice=choice;DialogResult=DialogResult.OK;}
  public enum Choice{Skip,Replace,Copy,Cancel}
 }
}
