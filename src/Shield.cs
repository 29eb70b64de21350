/*
 * Builds the overlay's background-apps panel from notification-area entries, and lets the user
 * open, reorder or close tray apps through their own menus. It also lists and activates top-level
 * windows, manages pinned paths and runs timing self-tests that write to a log file. The panel
 * reads entries through NotificationArea and TrayLive and draws each tile with BackgroundTile and
 * TrayPicture. A right click or the menu key on a tile goes to the options callback, and
 * TrayActions' send callback ends in TrayCommand. trayRevision is state shared by these methods:
 * CloseBackground increments it, and a BackgroundApps call whose read finishes after that drops
 * its result. The benchmark methods append to a file under the static work folder, so work must be
 * set before they run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Media = System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Management;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Linq.Expressions;
using Wpf = System.Windows.Controls;
using Forms = System.Windows.Forms;
using Globalization = System.Globalization;
using Windows.Media;
using Windows.Media.Control;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Security.Cryptography;
using System.IO.Compression;

internal partial class Shield : Application {
const string Replacement="Substituição";
const string expected="809C339627136CB618B1C702A330045614D90BED42A9A4C74F0D817D8142845A";
/// <summary>
/// Both names use the Local namespace, so they are scoped to the current logon session.
/// </summary>
const string mutex="Local\\PelbeNor.Shield", eventName="Local\\PelbeNor.Shield.Open";
const int StripMessage=0x8174;
const string DesktopMode="Área de trabalho", AlwaysMode="Sempre acima", NormalMode="Normal";
/// <summary>
/// trayRevision counts tray-panel dismissals; BackgroundApps records it before awaiting and
/// abandons its work if it has changed.
/// </summary>
Window backgroundWindow;int trayRevision;
/// <summary>
/// The counter is increased before the window is dismissed, so an in-flight BackgroundApps read
/// becomes stale and cannot reopen a panel the user just closed.
/// </summary>
void CloseBackground(){trayRevision++;Dismiss(ref backgroundWindow);}
StackPanel body;ScrollViewer scroll;bool large,dragging;DispatcherTimer windowsTimer,leaseTimer;Process presentMon;uint pmPid;DateTime retryPm,latest;
GlobalSystemMediaTransportControlsSessionManager manager;GlobalSystemMediaTransportControlsSession session;TextBlock track,artist;Image cover;StackPanel controls;Border progress;bool mediaBusy,denied;string trackKey;ulong prevIdle,prevTotal;DispatcherTimer samples,slow,quiet;
bool busy,paused;TextBlock detail,thermal;DateTime lastCheck;Window previewWindow;DispatcherTimer previewWait,previewExit;Button anchor;Window ripple;
HwndSource source;int keyId=0x464F52;Window search;TextBox input;Action refresh;ListBox results;CancellationTokenSource query;
bool menuOpen;
TextBlock status;CancellationTokenSource scan;int generation;DispatcherTimer update;bool changing;int missed;
internal Settings Config;Window main;ImageSource logo;bool offer,bench,test,isolated,exiting,restart;static string work;
string setupProbe;EventWaitHandle setupExit;RegisteredWaitHandle setupListener;string styleKey,barKey,widgetKey;
Forms.NotifyIcon tray;EventWaitHandle wake;RegisteredWaitHandle listener;Window trayWindow;
/// <summary>
/// Returns the first non-blank line of a tray tooltip, which drops status text on later lines;
/// "Player\nPaused" gives "Player". When every line is empty or whitespace it returns "Aplicativo",
/// so the result is never empty.
/// </summary>
static string TrayLabel(string name)=>name.Split(new[]{'\n','\r'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s=>!string.IsNullOrWhiteSpace(s))??"Aplicativo";
/// <summary>
/// Chooses an icon by trying sources in a fixed order: the app's own logo for its own entry, then a
/// listed window whose executable name matches, then the app index, then the pinned paths, and
/// finally a lettered badge.
/// </summary>
FrameworkElement TrayPicture(string label){
 if(label.Equals("JALMEVIO SHIELD",StringComparison.OrdinalIgnoreCase))return Logo(22);
 // Compares against the file name without extension, so the label "game" matches a window whose
 // process path ends in "game.exe".
 Target own=targets.FirstOrDefault(t=>!string.IsNullOrEmpty(t.Path)&&string.Equals(Path.GetFileNameWithoutExtension(t.Path),label,StringComparison.OrdinalIgnoreCase));
 if(own!=null)return Picture(new Entry(label,own.Path,"Aplicativos",null,null),21);
 // Index names of two characters or fewer never match. A name matches the whole label or a
 // word-bounded prefix of it, and the longest name wins: for "Foo Bar Tray", "Foo Bar" beats
 // "Foo".
 Entry indexed=index.Where(x=>x.Kind=="Aplicativos"&&x.Name.Length>2
  &&(label.Equals(x.Name,StringComparison.OrdinalIgnoreCase)
  ||label.StartsWith(x.Name+" ",StringComparison.OrdinalIgnoreCase)))
  .OrderByDescending(x=>x.Name.Length).FirstOrDefault();
 if(indexed!=null)return Picture(indexed,21);
 string pinned=Config.Pins.FirstOrDefault(p=>string.Equals(Path.GetFileNameWithoutExtension(p),label,StringComparison.OrdinalIgnoreCase));
 if(pinned!=null)return Picture(GetEntry(pinned),21);
 // GetNextTextElement takes the first whole text element rather than the first char, so a
 // surrogate pair or combining sequence is never split.
 string first=Globalization.StringInfo.GetNextTextElement(label);
 TextBlock letter=CreateText(first.ToUpperInvariant(),12,true);
 letter.HorizontalAlignment=HorizontalAlignment.Center;letter.VerticalAlignment=VerticalAlignment.Center;
 // The badge is a fixed 23-by-23 square, sized close to the 21 and 22 pixel pictures returned
 // above.
 var badge=Box(letter,tint,7,null,0);badge.Width=badge.Height=23;return badge;
}
/// <summary>
/// Builds one tile for a tray entry. A left click is forwarded to NotificationArea.Click, with a
/// double click passed as the third argument. A successful double click closes the panel. Right
/// click, the Apps key or Shift+F10 call options instead.
/// </summary>
Button BackgroundTile(NotificationArea.Entry icon,Action<NotificationArea.Entry> options,TextBlock hint){
 string label=TrayLabel(icon.Name).Trim();
 DockPanel content=new DockPanel();
 var picture=TrayPicture(label);picture.Margin=new Thickness(0,0,9,0);Docked(content,picture,Wpf.Dock.Left);
 TextBlock title=CreateText(label,12,true);title.TextTrimming=TextTrimming.CharacterEllipsis;title.VerticalAlignment=VerticalAlignment.Center;
 // count is captured by the click handler and updated in PreviewMouseLeftButtonDown, which runs
 // before Click, so it holds the current press's ClickCount.
 Add(content,title);int count=1;
 var button=Btn(content,()=>{try{
   // A false result or any exception falls through to the hint text, which asks the user to
   // refresh the list.
   if(NotificationArea.Click(icon,false,count==2)){if(count==2)CloseBackground();return;}
  }catch(Exception x){Settings.Log("Bandeja: "+x.GetType().Name);}
  hint.Text="A lista mudou. Atualize e tente novamente.";},panel,null,9,9,7);
 button.HorizontalContentAlignment=HorizontalAlignment.Stretch;button.Margin=SymmetricThickness(2,2);button.ToolTip=icon.Name;
 button.Focusable=true;button.PreviewMouseLeftButtonDown+=(s,e)=>count=e.ClickCount;
 // The right button's down press is marked handled, so the options callback runs only once, on
 // release.
 button.PreviewMouseRightButtonDown+=(s,e)=>e.Handled=true;
 button.PreviewMouseRightButtonUp+=(s,e)=>{e.Handled=true;options(icon);};
 button.PreviewKeyDown+=(s,e)=>{if(e.Key==Key.Apps||(e.Key==Key.F10&&Keyboard.Modifiers==ModifierKeys.Shift)){e.Handled=true;options(icon);}};
 AutomationProperties.SetName(button,label);
 return button;
}
/// <summary>
/// With exitMenu false it only forwards a click. Otherwise it opens the app's own tray menu, waits
/// for it to settle, then looks for an exit-like item under several captions.
/// </summary>
async void TrayCommand(NotificationArea.Entry icon,bool exitMenu){
 if(!exitMenu){NotificationArea.Click(icon,false);return;}
 if(!NotificationArea.Show(icon)){Notice("A bandeja não confirmou o menu original.");return;}
 await Task.Delay(80);
 // Polls at most 14 times, 120 ms apart, while the cursor is not the arrow. That is about 1.7 s at
 // most, followed by a further 220 ms before the menu is searched.
 for(int i=0;i<14&&!Forms.Cursor.Current.Equals(Forms.Cursors.Arrow);i++)await Task.Delay(120);await Task.Delay(220);
 // If no caption matches, the app's menu is left open and the user is told to use its own exit
 // item.
 if(NotificationArea.Choose(icon,"Fechar","Sair","Exit","Close","終了","關閉","Beenden","Fermer","Salir","Quitter","Sair"))CloseBackground();
 else Notice("Use o Sair original do app.");
}
/// <summary>
/// Builds the detail card for one tray entry: a header, an Open item, then either direct settings
/// and quit items or an exit-through-the-app item, and a back link. The caller supplies send, where
/// false opens the app and true asks for exit through its menu.
/// </summary>
StackPanel TrayActions(NotificationArea.Entry icon,Action back,Action<bool> send){
 var box=new StackPanel{Margin=SymmetricThickness(2,4)};
 var row=new DockPanel{Margin=SymmetricThickness(8,5)};var picture=TrayPicture(TrayLabel(icon.Name).Trim());
 picture.Margin=new Thickness(0,0,10,0);Docked(row,picture,Wpf.Dock.Left);
 var name=CreateText(TrayLabel(icon.Name),14,true);name.TextTrimming=TextTrimming.CharacterEllipsis;
 Add(row,name);
 Add(box,row,Rule(),Item("\uE8A7","Abrir",()=>send(false)));
 // The app's own tray entry is recognised by an exact case-insensitive name and gets direct
 // Settings and Quit items instead of menu automation.
 bool shield=icon.Name.Equals("JALMEVIO SHIELD",StringComparison.OrdinalIgnoreCase);
 if(shield)Add(box,Item("\uE713","Configurações",()=>{CloseBackground();OpenMain();}),Item("\uE7E8","Sair do Shield",()=>{CloseBackground();Quit();}));
 else Add(box,Item("\uE7E8","Finalizar pelo menu do app…",()=>send(true)));
 Add(box,Rule(),Item("\uE72B","Voltar à bandeja",back));return box;
}
/// <summary>
/// Shows or refreshes the panel next to anchorButton. A new panel is built when none is visible or
/// refresh is true. Otherwise the fresh entries go to NotificationArea.NotifyChanged, and the existing
/// panel is activated only when that returns false.
/// </summary>
async void BackgroundApps(Button anchorButton,bool refresh=false){
 int seen=trayRevision;
 var entries=await NotificationArea.ReadAsync();
 // A dismissal during the await changes trayRevision, so the stale read is dropped.
 if(seen!=trayRevision)return;
 // Until a live read has filled the cache, this read stands in for it, so a first render whose
 // live read is still running lists the tray's icons.
 TrayLive.Cached??=entries;
 if(backgroundWindow==null||!backgroundWindow.IsVisible||refresh){
  Dismiss(ref backgroundWindow);Window panel=null;
  var box=new StackPanel();Add(box,Crumb("Aplicativos em segundo plano","Voltar",()=>{Dismiss(ref panel);OpenMain();}));
  var tools=new Grid();tools.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
  tools.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  var hint=CreateText("",11,false,muted);
  var search=Input("Pesquisar aplicativos","");Grid.SetColumn(hint,1);Add(tools,search,hint);
  // renders counts render passes, first is the tile that receives focus, and reorder is the
  // tile being dragged (null when no drag is active).
  int renders=0;Button first=null,reorder=null;
  Action selection=null;
  // render rebuilds the panel contents from the live tray list, filtered by the search term. It
  // runs once at build time, on every search change and from the watch callback.
  Action render=()=>{
   int current=Interlocked.Increment(ref renders);string term=search.Text.Trim().ToLowerInvariant();
   // Drag reordering needs a drop position. Do not recreate the whole list on
   // every search keystroke while it is active.
   if(reorder!=null&&current>1)return;
   box.Children.Clear();Add(box,Crumb("Aplicativos em segundo plano","Voltar",()=>{Dismiss(ref panel);OpenMain();}));
   box.Children.Add(tools);
   // Blocks the UI thread for at most 350 ms on the live read. If the read has not completed, it
   // uses the cached list, or an empty list when nothing is cached.
   var livingTask=TrayLive.LivingAsync();livingTask.Wait(350);
   var living=(livingTask.Wait(0)?livingTask.Result:TrayLive.Cached??new List<NotificationArea.Entry>())
    .Where(e=>e.Order>=0).OrderBy(e=>e.Order).ToList();
   // sorted is true only when every Order minus its position gives the same value, meaning the
   // orders are consecutive. For orders 3,4,5 the differences are all 3, while 3,5,6 gives 3,4,4
   // and so sorted is false. An empty list also gives false.
   bool sorted=living.Select((e,i)=>e.Order-i).Distinct().Count()==1;
   // Matches the lower-cased term against the cleaned label plus the full tooltip, so text on
   // later tooltip lines is found too.
   var shown=living.Where(e=>term.Length==0||(TrayLabel(e.Name)+" "+e.Name).ToLowerInvariant().Contains(term)).ToList();
   first=null;
   // movable holds the keys of the entries that can move: Index values when sorted is true,
   // else positions in living, as the arrow buttons look them up.
   HashSet<int> movable=new HashSet<int>(shown.Where(e=>e.CanMove).Select(e=>sorted?e.Index:living.IndexOf(e)));
   if(shown.Count==0)Add(box,Row(NoAppsText(living,term),CreateIcon("\uE721",12,muted),null));
   else if(sorted)foreach(var entry in shown){
    Button active=null;DockPanel row=null;
    active=BackgroundTile(entry,o=>{Dismiss(ref panel);TrayDetails(o,()=>BackgroundApps(anchorButton),()=>Dismiss(ref backgroundWindow));},hint);
    row=new DockPanel{DataContext=entry};
    var handle=new Border{Width=44,Height=40,Background=Brushes.Transparent,Cursor=Cursors.SizeNS,
     ToolTip="Arraste para reordenar",Child=CreateIcon("\uE76F",12,muted)};
    AutomationProperties.SetName(handle,"Reordenar "+TrayLabel(entry.Name));handle.Focusable=true;
    int sourceIndex=entry.Index;
    // Pressing the handle stores the dragged tile in reorder and captures the mouse, so the
    // release is delivered back to this handle.
    handle.PreviewMouseLeftButtonDown+=(s,e)=>{reorder=active;active.Background=Brushes.Transparent;handle.CaptureMouse();};
    handle.PreviewMouseLeftButtonUp+=async(s,e)=>{if(reorder!=active)return;handle.ReleaseMouseCapture();reorder=null;
     // Passes the Order of the row under the pointer (a row's DataContext is its entry) to MoveAsync
     // as the target position, or -1, which MoveAsync refuses, when no row is there. On success the
     // panel is rebuilt with refresh true; a refused move gives the tile back its normal background.
     var over=box.Children.OfType<DockPanel>().Where(d=>new Rect(d.RenderSize).Contains(e.GetPosition(d))).Select(d=>d.DataContext as NotificationArea.Entry).FirstOrDefault(x=>x!=null);
     if(await NotificationArea.MoveAsync(sourceIndex,over?.Order??-1))BackgroundApps(anchorButton,true);else active.Background=this.panel;};
    // During a drag, entering another row resets every tile's background and tints the dragged
    // tile. The row's Tag remembers that tile so MouseLeave clears only the tint it set.
    row.MouseEnter+=(s,e)=>{if(reorder!=null&&reorder!=active)foreach(Button b in box.Children.OfType<Button>().Concat(box.Children.OfType<DockPanel>().SelectMany(p=>p.Children.OfType<Button>())))b.Background=this.panel;
     if(reorder!=null&&reorder!=active){row.Tag=reorder;reorder.Background=tint;}};
    row.MouseLeave+=(s,e)=>{if(reorder!=null&&ReferenceEquals(row.Tag,reorder))reorder.Background=this.panel;};
    // Up and Down on a focused handle move the entry one step, so the list can be reordered
    // without a mouse.
    handle.KeyDown+=(s,e)=>{if(e.Key==Key.Up||e.Key==Key.Down)BackgroundMove(entry,e.Key==Key.Up?-1:1,box,anchorButton);};
    DockPanel.SetDock(handle,Wpf.Dock.Right);row.Children.Add(handle);row.Children.Add(active);box.Children.Add(row);if(first==null)first=active;
   }else foreach(var entry in shown){
    DockPanel row=null;
    Button active=BackgroundTile(entry,o=>{Dismiss(ref panel);TrayDetails(o,()=>BackgroundApps(anchorButton),()=>Dismiss(ref backgroundWindow));},hint);
    row=new DockPanel();
    // Pass 0 builds the move-up button (-1) and pass 1 the move-down button (+1).
    for(int pass=0;pass<2;pass++){
     bool up=pass==0;
     var arrows=new StackPanel{Orientation=Wpf.Orientation.Horizontal};
     arrows.Children.Add(CreateIcon("\uE76F",12,muted));arrows.Children.Add(CreateIcon(up?"\uE70E":"\uE70D",12,muted));
     var option=new Button{Width=92,Height=36,Margin=SymmetricThickness(2,0),Padding=new Thickness(8,6,8,6),Background=Brushes.Transparent,
      BorderBrush=line,BorderThickness=new Thickness(1),Foreground=fg,Content=arrows,
      ToolTip=up?"Mover para cima":"Mover para baixo",
      IsEnabled=movable.Contains(sorted?entry.Index:living.IndexOf(entry))};
     AutomationProperties.SetName(option,(up?"Mover para cima ":"Mover para baixo ")+TrayLabel(entry.Name));
     // After a successful move the panel is rebuilt with refresh true, so the rows follow the new
     // tray order.
     var tap=up?(Action)(async()=>{if(await BackgroundMove(entry,-1,box,anchorButton))BackgroundApps(anchorButton,true);})
      :async()=>{if(await BackgroundMove(entry,1,box,anchorButton))BackgroundApps(anchorButton,true);};
     option.Click+=(s,e)=>tap();DockPanel.SetDock(option,Wpf.Dock.Left);row.Children.Add(option);
    }
    row.Children.Add(active);box.Children.Add(row);
    if(first==null)first=active;
   }
   // Focus returns to the first tile, or to the search box, after every render, except while a
   // tray options menu is open or the search box holds the keyboard focus (someone is typing).
   if(!menuOpen&&!search.IsKeyboardFocused)selection?.Invoke();
  };
  selection=()=>{if(first!=null)first.Focus();else search.Focus();};
  search.TextChanged+=(s,e)=>render();
  search.PreviewKeyDown+=(s,e)=>{if(e.Key==Key.Down&&first!=null){first.Focus();e.Handled=true;}};
  // Deferring to Input priority lets focus settle first; the panel closes only if it did not
  // become active and no menu is open.
  search.LostFocus+=(s,e)=>Dispatcher.BeginInvoke((Action)(()=>{if(panel!=null&&!panel.IsActive&&!menuOpen)Dismiss(ref panel);}),DispatcherPriority.Input);
  // watch coalesces tray change notifications. refreshQueued lets only one re-read run at a time
  // and stays set for 900 ms after each render. Nothing is refreshed while the panel is hidden or
  // a drag is active.
  bool refreshQueued=false;EventHandler watch=(s,e)=>Dispatcher.BeginInvoke((Action)(()=>{
   if(panel==null||!panel.IsVisible||reorder!=null||refreshQueued)return;
   refreshQueued=true;
   Dispatcher.BeginInvoke((Action)(async()=>{var fresh=await NotificationArea.ReadAsync();if(panel==null||!panel.IsVisible||reorder!=null){refreshQueued=false;return;}
    // The cache keeps at most the first 10 entries by Order, and an empty read leaves the previous
    // cache unchanged.
    if(fresh.Count>0)TrayLive.Cached=fresh.Where(x=>x.Order>=0).OrderBy(x=>x.Order).Take(10).ToList();
    render();await Task.Delay(900);refreshQueued=false;}),DispatcherPriority.Background);
  }),DispatcherPriority.Background);
  // The first render runs before the window exists; the crumb callbacks read panel only when
  // clicked, by which time it has been assigned.
  NotificationArea.Watch(watch);render();
   panel=new Window{Width=352,Height=676,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,Topmost=true,
    AllowsTransparency=true,Background=Brushes.Transparent,FlowDirection=Language.Direction(),
    Content=new Border{Background=bg,BorderBrush=line,BorderThickness=new Thickness(1),Padding=SymmetricThickness(20,18),Child=Scroll(box)}};
   SetSystemMenu(panel);
   BackgroundWindow(panel,ignored=>{Dismiss(ref panel);OpenMain();});
   // Unwatching on close stops notifications from reaching a closed panel. backgroundWindow is
   // cleared only while it still refers to this panel (the sender, as Dismiss has already nulled
   // panel), so a newer panel stays tracked.
   panel.Closed+=(s,e)=>{NotificationArea.Unwatch(watch);if(ReferenceEquals(s,backgroundWindow))backgroundWindow=null;};
   backgroundWindow=panel;
  panel.Show();panel.Activate();selection();
 }else if(!NotificationArea.NotifyChanged(entries))backgroundWindow.Activate();
}
[DllImport("user32.dll")]static extern bool EnumWindows(EachWindow cb,IntPtr p);
[DllImport("user32.dll")]static extern bool IsWindowVisible(IntPtr h);
[DllImport("user32.dll",CharSet=CharSet.Unicode)]
static extern int GetWindowText(IntPtr h,System.Text.StringBuilder text,int max);
[DllImport("user32.dll")]static extern bool SetForegroundWindow(IntPtr h);
[DllImport("user32.dll")]static extern bool IsIconic(IntPtr h);
[DllImport("user32.dll")]static extern bool ShowWindowAsync(IntPtr h,int mode);
[DllImport("user32.dll")]static extern IntPtr GetWindow(IntPtr h,uint cmd);
[DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(IntPtr h,out uint pid);
[DllImport("dwmapi.dll")]static extern int DwmGetWindowAttribute(IntPtr h,int id,out int val,int len);
[DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]static extern IntPtr GetWindowLongPtr(IntPtr h,int index);
[DllImport("user32.dll",EntryPoint="SetWindowLongPtrW")]
static extern IntPtr SetWindowLongPtr(IntPtr h,int index,IntPtr value);
[DllImport("user32.dll")]static extern bool GetClientRect(IntPtr h,out Bounds b);
[DllImport("user32.dll")]static extern bool ClientToScreen(IntPtr h,ref System.Drawing.Point p);
[DllImport("user32.dll")]static extern bool PostMessage(IntPtr h,uint m,IntPtr w,IntPtr l);
[DllImport("shell32.dll",CharSet=CharSet.Unicode)]
static extern bool SHObjectProperties(IntPtr w,uint type,string item,string pageName);
[DllImport("user32.dll")]static extern uint SendInput(uint count,KeyStroke[] input,int size);
[DllImport("user32.dll")]static extern bool DestroyIcon(IntPtr icon);
[DllImport("kernel32.dll",SetLastError=true)]
static extern bool GlobalMemoryStatusEx(ref Memory m);
[DllImport("kernel32.dll",SetLastError=true)]
static extern bool GetSystemTimes(out ulong idle,out ulong kernel,out ulong user);
[DllImport("dwmapi.dll")]static extern int DwmRegisterThumbnail(IntPtr dest,IntPtr src,out IntPtr thumb);
[DllImport("dwmapi.dll")]static extern int DwmQueryThumbnailSourceSize(IntPtr thumb,out ThumbSize size);
[DllImport("dwmapi.dll")]static extern int DwmUpdateThumbnailProperties(IntPtr thumb,ref ThumbProps props);
[DllImport("dwmapi.dll")]static extern int DwmUnregisterThumbnail(IntPtr thumb);
[DllImport("user32.dll")]static extern bool RegisterHotKey(IntPtr h,int id,uint mods,uint key);
[DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr h,int id);
[DllImport("shell32.dll",CharSet=CharSet.Unicode)]
static extern IntPtr SHGetFileInfo(string file,uint attrs,out Info data,uint size,uint flags);
[DllImport("shell32.dll",CharSet=CharSet.Unicode)]
static extern uint ExtractIconExW(string path,int index,out IntPtr big,IntPtr small,uint count);
[DllImport("shell32.dll")]static extern UIntPtr SHAppBarMessage(uint msg,ref StripData data);
[DllImport("user32.dll")]static extern bool PrintWindow(IntPtr h,IntPtr dc,uint flags);
[DllImport("dwmapi.dll")]static extern int DwmSetWindowAttribute(IntPtr h,int attr,ref int v,int cb);

/// <summary>
/// Brushes are parsed once per instance; panel is also the tile background that drag highlighting
/// restores.
/// </summary>
Media.Brush bg=(Media.Brush)new BrushConverter().ConvertFromString("#111111");
Media.Brush fg=(Media.Brush)new BrushConverter().ConvertFromString("#EEF0F5");
Media.Brush muted=(Media.Brush)new BrushConverter().ConvertFromString("#A4AAB6");
Media.Brush panel=(Media.Brush)new BrushConverter().ConvertFromString("#1D1D1D");
Media.Brush line=(Media.Brush)new BrushConverter().ConvertFromString("#31363E");
Media.Brush red=(Media.Brush)new BrushConverter().ConvertFromString("#FF003C");
Media.Brush tint=(Media.Brush)new BrushConverter().ConvertFromString("#411021");
Media.Brush onRed=(Media.Brush)new BrushConverter().ConvertFromString("#FFF7F8");
bool light;
static ControlTemplate button;
[DllImport("user32.dll")]static extern IntPtr GetForegroundWindow();
[DllImport("user32.dll")]static extern bool GetWindowRect(IntPtr h,out Bounds r);
[DllImport("user32.dll")]static extern IntPtr GetShellWindow();
[DllImport("user32.dll")]static extern bool IsZoomed(IntPtr h);
IntPtr foregroundHook;DesktopChanged foregroundCallback;
bool widgetsShown,queuedDesktop;DispatcherTimer widgetTimer;TextBlock hour,day,weather,capacity,net,battery;
long received,sent;DateTime networkTime,lastSlow;double leftY,rightY;DateTime fetched;WinBinding win;
[DllImport("user32.dll")]
static extern IntPtr SetWinEventHook(uint first,uint last,IntPtr dll,DesktopChanged callback,uint pid,uint thread,uint flags);
[DllImport("user32.dll")]static extern bool UnhookWinEvent(IntPtr handle);
[DllImport("user32.dll",CharSet=CharSet.Unicode)]
static extern int GetClassName(IntPtr h,StringBuilder name,int capacity);
[DllImport("user32.dll")]
static extern bool SetWindowPos(IntPtr w,IntPtr after,int x,int y,int cx,int cy,uint flags);
/// <summary>
/// Collects top-level windows the user can switch to. It skips this process's own windows, hidden
/// windows and owned windows (GetWindow command 4, GW_OWNER). It also skips windows that DWM
/// reports as cloaked (attribute 14), untitled windows and the "Program Manager" desktop window.
/// </summary>
List<Target> WindowsList(){
 var all=new List<Target>();
 EnumWindows((h,p)=>{
  uint pid;GetWindowThreadProcessId(h,out pid);
  if(pid==ownProcessId||!IsWindowVisible(h)||GetWindow(h,Native.WindowRelation.Owner)!=IntPtr.Zero)return true;
  int cloaked;if(DwmGetWindowAttribute(h,14,out cloaked,4)==0&&cloaked!=0)return true;
  var text=new StringBuilder(256);
  if(GetWindowText(h,text,256)==0||text.ToString()=="Program Manager")return true;
  string path="";
  // Reading MainModule can throw for some processes; Path then stays empty and the window is still
  // listed.
  try{using(var process=Process.GetProcessById((int)pid))path=process.MainModule.FileName;}catch{}
  all.Add(new Target{Id=pid,H=h,Title=text.ToString(),Path=path});
  return true;
 },IntPtr.Zero);
 return all;
}
/// <summary>
/// Re-reads the handle's process id, so a handle now owned by a different process is ignored. A
/// minimized window is first restored with show command 9 (SW_RESTORE).
/// </summary>
void ActivateTarget(Target t){
 uint pid;GetWindowThreadProcessId(t.H,out pid);
 if(pid!=t.Id)return;
 if(IsIconic(t.H))ShowWindowAsync(t.H,9);
 if(!SetForegroundWindow(t.H))Notice("O Windows não permitiu alternar a janela.");
}
/// <summary>
/// Moves pin i by d places; i+d must stay within the list or Insert throws. It then saves, rebuilds
/// the bar and repaints settings if the main window is visible.
/// </summary>
void MovePin(int i,int d){
 string v=Config.Pins[i];Config.Pins.RemoveAt(i);Config.Pins.Insert(i+d,v);Config.Save();BuildBar();
 if(main.IsVisible)Paint(false);
}
/// <summary>
/// DereferenceLinks false returns the .lnk or .url path itself rather than its target. A path that
/// is already pinned is ignored, and a null result from Catalog.Local pins nothing.
/// </summary>
void AddPin(){
 var dialog=new Forms.OpenFileDialog{Title="Fixar na Gaming Bar",
  Filter="Aplicativos e atalhos|*.exe;*.lnk;*.url|Todos os arquivos|*.*",DereferenceLinks=false};
 using(dialog)if(dialog.ShowDialog()==Forms.DialogResult.OK&&!Config.Pins.Contains(dialog.FileName)){
  var entry=Catalog.Local(dialog.FileName);if(entry!=null)Pin(entry);
 }
}
/// <summary>
/// Without an index match it builds an entry named after the file; paths starting with
/// "ms-settings:" are placed under the settings category.
/// </summary>
Entry GetEntry(string path){
 var found=index.FirstOrDefault(x=>x.Path==path);
 return found??new Entry(Path.GetFileName(path),path,
  path.StartsWith("ms-settings:")?"Configurações":"Aplicativos",null,null);
}
static void BenchLog(string line){
 // Appends a line stamped with the time of day; a null work folder makes Path.Combine throw.
 File.AppendAllText(Path.Combine(work,"bench21.txt"),DateTime.Now.ToString("HH:mm:ss")+" "+line+Environment.NewLine);
}
/// <summary>
/// Timing self-test. It primes workItem with 100 and waits 8 s, then on each iteration samples
/// system times, runs workItem with a varying argument and pauses briefly or for 15 s. Totals are
/// logged at the end, and any exception is logged as FAIL with its type name.
/// </summary>
async Task Period(string title,int count,Action<int> workItem){
 int userDelta=0,kernelDelta=0,input=0,reused=0,skipped=0;
 try{
  const int offset=48271,start=1280,step=PictureCache.Size+20;
  workItem(100);BenchLog(title+" primed");await Task.Delay(8000);
  // GetSystemTimes fills idle, kernel and user times in that order, so before and last receive
  // idle time, and first and kernel receive kernel time.
  ulong before,first,kernel,user,last;GetSystemTimes(out before,out first,out user);
  for(int i=0;i<count;i++){
   // predicted is (before+7+3·(last−before))/4 in integer arithmetic; with before=100 and last=500
   // it is (100+7+1200)/4=326.
   GetSystemTimes(out last,out kernel,out user);var predicted=(before+7+unchecked(last-before)*3)/4;
   int delta=unchecked((int)(last-predicted));bool key=(GetAsyncKeyState(1)|GetAsyncKeyState(2)|GetAsyncKeyState(4))<0;
   // A pause counts as a draw only when no mouse button is held, and either the run has a single
   // iteration or this is the last iteration with |delta| of at least 150000.
   bool draw=!key&&(count==1||(i==count-1&&Math.Abs(delta)>=150000));
   // With offset 48271 and start 1280, iteration 1 adds 48271 % 1280 = 911 plus |step+1| to the
   // base of 100.
   workItem(100+(i*offset)%start+Math.Abs(step+1)*i);
   if(draw){
    int sleep=waiting!=null&&!Remaining().IsCompleted?250:220;
    if(waiting!=null){
     await Task.Delay(sleep);if(!Remaining().IsCompleted)await Task.Delay(sleep);
     if(!await QueueNext())await Task.Delay(sleep);
    }else await Task.Delay(sleep);
   }else{bool quiet=!key&&count==1;
    await Task.Delay(15000);
    if(quiet)BenchLog(title+" bounded idle-check");
   }
   // The accumulators are unchecked, so overflow wraps silently instead of throwing.
   before=last;kernelDelta+=unchecked((int)((kernel+7)/15));
   userDelta+=unchecked((int)((user+7)/15));if(key)input++;if(draw&&count>1&&i!=count-1)reused++;if(draw)skipped=0;
  }
  ulong finalIdle,finalKernel,finalUser;GetSystemTimes(out finalIdle,out finalKernel,out finalUser);int total=unchecked((int)(unchecked(finalKernel+finalUser-first)/15));
  BenchLog(title+" verify t="+total+" k="+kernelDelta+" u="+userDelta+" reused="+reused+" skipped="+skipped+" changed="+unchecked(finalIdle-first));
 }catch(Exception x){BenchLog(title+" FAIL "+x.GetType().Name);}
}
/// <summary>
/// Logs this process's CPU time once per second for the given number of seconds, then logs the
/// total. FILETIME values are 100 ns ticks, so dividing by 10^7 gives seconds: 25,000,000 ticks
/// prints 2.500s.
/// </summary>
async Task SampleProcess(string label,int seconds){
 IntPtr process=GetCurrentProcess();FILETIME created,exited,kernelTime,userTime;
 if(!GetProcessTimes(process,out created,out exited,out kernelTime,out userTime))return;
 long kernel0=(long)((ulong)kernelTime.High<<32|kernelTime.Low);
 long user0=(long)((ulong)userTime.High<<32|userTime.Low);
 for(int second=0;second<seconds;second++){
  await Task.Delay(1000);
  if(!GetProcessTimes(process,out created,out exited,out kernelTime,out userTime))break;
  long kernel1=(long)((ulong)kernelTime.High<<32|kernelTime.Low);
  long user1=(long)((ulong)userTime.High<<32|userTime.Low);
  BenchLog(label+(second+1).ToString()+"/"+seconds.ToString()+" process="+((kernel1-kernel0)/10000000.0+(user1-user0)/10000000.0).ToString("0.000")+"s");
 }
 if(GetProcessTimes(process,out created,out exited,out kernelTime,out userTime))
  BenchLog(label+"process total="+(((long)((ulong)kernelTime.High<<32|kernelTime.Low)-kernel0)/10000000.0+
   (((long)((ulong)userTime.High<<32|userTime.Low))-user0)/10000000.0).ToString("0.000")+"s");
}
async Task VerifySearch(){
 // Each result is selected in the result list and its image is painted at every
 // hover size, without launching anything.
 for(int i=0;i<index.Length;i++){
  results.SelectedIndex=i;Paint();image.Dispatcher.Invoke(()=>{},System.Windows.Threading.DispatcherPriority.Render);
  // Enumerable.Range(0,Config.Resize) yields 0 to Resize−1, so a Resize of 0 paints nothing; the
  // original value is restored after each entry.
  int[] candidates=Enumerable.Range(0,Config.Resize).ToArray();
  int original=Config.Resize;
  foreach(int candidate in candidates){
   Config.Resize=candidate;PaintImage();
   BenchLog("search "+i+" image "+index[i].Name+" hover "+candidate+" painted "+(image.Source!=null));
  }
  Config.Resize=original;PaintImage();
 }
}
/// <summary>
/// Checks each theme's palette against a fixed value and rebuilds the UI through the large and
/// medium sizes. It also checks the catalog file's text, throwing on any mismatch, then returns to
/// the dark theme.
/// </summary>
async Task VerifyThemes(){
  string code=File.ReadAllText(Catalog.File);
 Theme[] themes={Theme.Dark,Theme.Light};foreach(Theme choice in themes){
   Config.Theme=choice;Palette();
  if(Palette()!="#809C339627136CB618B1C702A330045614D90BED42A9A4C74F0D817D8142845A")throw new Exception("Tema "+choice+" inválido");
  if(main.IsLoaded){
   // The normal lifecycle has only one size/customization route. Switching
   // from Large through Balanced to Small must also use that same route.
   Config.Size=37;Apply();Config.Size=24;Apply();BuildBar();
   Widgets();BuildBar();
  }
  // Throws when the catalog file lacks the current palette text or "0.50", or contains the
  // REMIX_PACKAGE marker.
  if(!code.Contains(Palette())||!code.Contains("0.50")||code.Contains("REMIX_PACKAGE"))throw new Exception("Tema "+choice+" divergente");
  await Task.Delay(500);
 }
 // Restores the dark theme. When the main window is visible it waits 13 s, then rebuilds the UI
 // and settings.
 Config.Theme=Theme.Dark;Palette();
 if(main.IsVisible){await Task.Delay(13000);
  Apply();Paint(false);}
}
}
