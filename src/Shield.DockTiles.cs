/*
 * Builds the dock's app tiles and the popup menus around them. FillApps lays out pinned entries
 * first, turning shortcuts into targets through ResolvePin and matching them to running windows in
 * targets, then fills the remaining slots with unpinned running windows. Every tile comes from
 * Tile, which sizes it by model and adds a running marker and a hover animation. Pinned tiles also
 * get drag-to-reorder through DragPin and a right-click AppMenu. The shared dragging flag links a
 * drag's start to its drop, and resolved caches shortcut targets across redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

internal partial class Shield:Application{
 /// <summary>
 /// Opens the notification centre by injecting a four-event key chord; it opens the settings page
 /// instead when a modifier is held or when SendInput injects fewer than all four events, and does
 /// nothing in test mode.
 /// </summary>
 void Notifications(){
  if(test)return;
  if(Keyboard.Modifiers!=ModifierKeys.None){Launch("ms-settings:notifications",false);return;}
  const uint INPUT_KEYBOARD=1,KEYUP=2;
  // The second key of the chord depends on the build: 78 from build 22000 onward, otherwise 65.
  ushort key=build>=22000?(ushort)78:(ushort)65;
  var input=new[]{
   new KeyStroke{Kind=INPUT_KEYBOARD,Code=91},
   new KeyStroke{Kind=INPUT_KEYBOARD,Code=key},
   new KeyStroke{Kind=INPUT_KEYBOARD,Code=key,Flags=KEYUP},
   new KeyStroke{Kind=INPUT_KEYBOARD,Code=91,Flags=KEYUP}};
  if(SendInput(4,input,Marshal.SizeOf(typeof(KeyStroke)))!=4)Launch("ms-settings:notifications",false);
 }
 void OptionsMenu(FrameworkElement anchor){
  PopupMenu(anchor,"Atalhos do Shield",delegate(StackPanel p){
   Add(p,TaskManagerItem(),
    Item("\uE710","Fixar aplicativo",AddPin,false),
    Item("\uE8B5","Importar fixados do Windows",delegate{ImportPinned(true);},false),
    Item("\uE790","Personalizar barra",delegate{Navigate("Gaming Bar");},false),
    Item("\uE713","Configurações",OpenMain,false),
    Item("\uE767","Mixer de volume",Volume,false),
    Item("\uE774","Rede",delegate{Launch("ms-settings:network",false);},false),
    Item("\uE702","Bluetooth",delegate{Launch("ms-settings:bluetooth",false);},false),
    Item("\uE7F4","Central de notificações",Notifications,false),
    Item("\uE7FC","Jogos",Games,false),
    Item("\uE777","Restaurar barra do Windows",delegate{SetMode("Original");},false),
    Item("\uE7E8","Sair do Shield",Quit,false));
   if(Config.Pins.Count>0){
    Add(p,Rule(false),CreateText("   Fixados",12,true,muted));
    // The menu lists every pin, with no slot limit, unlike the dock itself.
    foreach(string pin in Config.Pins){
     Entry entry=GetEntry(pin);
     Add(p,Item("\uE718",ShortTitle(entry.Name),delegate{Open(entry,false);},false));
    }
   }
   if(targets.Count>0){
    Add(p,Rule(false),CreateText("   Janelas abertas",12,true,muted));
    foreach(Target target in targets){
     // The delegate captures this per-iteration copy, so each item activates its own window.
     Target item=target;
     Add(p,Item("\uE8A7",ShortTitle(item.Title),delegate{ActivateTarget(item);},false));
    }
   }
  });
 }
 /// <summary>
 /// Titles of 23 characters or fewer come back unchanged; longer ones keep 22 characters plus an
 /// ellipsis, so a 30-character title becomes 23 characters.
 /// </summary>
 static string ShortTitle(string text){return text.Length<=23?text:text.Substring(0,22)+"…";}
 void Volume(){Launch(Path.Combine(Environment.SystemDirectory,"SndVol.exe"),false);}
 void Games(){
  Search();
  category="Jogos";
  refresh();
 }
 void AppMenu(FrameworkElement anchor,Entry x,Target target){
  PopupMenu(anchor,ShortTitle(x.Name),delegate(StackPanel p){
   Add(p,Item("\uE8E5","Abrir",delegate{Open(x,false);},false),
    Item("\uE718",Config.Pins.Contains(x.Path)?"Desafixar":"Fixar",delegate{Pin(x);},false));
   // Location-based items appear only when Location exists on disk as a file or a folder.
   if(File.Exists(x.Location)||Directory.Exists(x.Location)){
    Add(p,Item("\uE8B7","Abrir localização",delegate{Locate(x);},false));
    // The extension test is case-insensitive, so ".EXE" also offers elevation.
    if(new[]{".lnk",".exe"}.Contains(Path.GetExtension(x.Path).ToLowerInvariant()))Add(p,Item("\uEA18","Executar como administrador",delegate{Open(x,true);},false));
    Add(p,Item("\uE946","Propriedades",delegate{FileProperties(x.Location);},false));
   }
   if(target!=null)Add(p,Item("\uE8BB","Fechar janela",delegate{
    const uint WM_CLOSE=0x10;
    // The window's process is checked against target.Id before WM_CLOSE is posted, so a handle now
    // owned by another process is left alone; PostMessage returns without waiting for the window
    // to close.
    uint id;GetWindowThreadProcessId(target.H,out id);
    if(id!=target.Id||!PostMessage(target.H,WM_CLOSE,IntPtr.Zero,IntPtr.Zero))Notice("A janela não pôde ser fechada.");
   },false));
   // An unpinned entry gets index -1 and neither move item; with three pins, index 2 shows only
   // "before".
   int index=Config.Pins.IndexOf(x.Path);
   if(index>0)Add(p,Item("\uE72B","Mover para antes",delegate{MovePin(index,-1);},false));
   if(index>=0&&index+1<Config.Pins.Count)Add(p,Item("\uE72A","Mover para depois",delegate{MovePin(index,1);},false));
  });
 }
 void FileProperties(string path){
  const uint SHOP_FILEPATH=2;
  if(!SHObjectProperties(IntPtr.Zero,SHOP_FILEPATH,path,null))Notice("Propriedades indisponíveis para este item.");
 }
 /// <summary>
 /// A drag starts only after the pointer moves at least 6 pixels from the press point. The dragging
 /// flag stays set while DoDragDrop runs, so DragOver and Drop accept only drags started by one of
 /// these tiles.
 /// </summary>
 void DragPin(Button b,string path){
  Point start=new Point();
  bool down=false;
  b.PreviewMouseLeftButtonDown+=delegate(object s,MouseButtonEventArgs e){start=e.GetPosition(b);down=true;};
  b.PreviewMouseLeftButtonUp+=delegate{down=false;};
  b.PreviewMouseMove+=delegate(object s,MouseEventArgs e){
   if(!down||dragging||e.LeftButton!=MouseButtonState.Pressed||(start-e.GetPosition(b)).Length<6)return;
   down=false;
   dragging=true;
   // Releasing capture lets the drag-drop loop take over the mouse.
   b.ReleaseMouseCapture();
   try{DragDrop.DoDragDrop(b,new DataObject("Forjados.Pin",path),DragDropEffects.Move);}finally{dragging=false;}
  };
  b.AllowDrop=true;
  b.DragOver+=delegate(object s,DragEventArgs e){e.Effects=dragging&&e.Data.GetDataPresent("Forjados.Pin")?DragDropEffects.Move:DragDropEffects.None;e.Handled=true;};
  b.Drop+=delegate(object s,DragEventArgs e){
   if(!dragging)return;
   int from=Config.Pins.IndexOf(e.Data.GetData("Forjados.Pin") as string);
   int to=Config.Pins.IndexOf(path);
   // MovePin receives an offset, so dropping pin 4 onto pin 1 calls MovePin(4,-3); the call is
   // queued so it runs after this handler returns.
   if(from>=0&&to>=0&&from!=to)Dispatcher.BeginInvoke((Action)delegate{MovePin(from,to-from);});
   e.Handled=true;
  };
 }
 /// <summary>
 /// Paths that are not existing .lnk files come back unchanged. A successful lookup is cached, even
 /// when its target is empty, while a failed lookup returns the shortcut path uncached. Both COM
 /// objects are released whether or not the lookup succeeds.
 /// </summary>
 string ResolvePin(string path){
  if(!path.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase)||!File.Exists(path))return path;
  string cached;
  if(resolved.TryGetValue(path,out cached))return cached;
  dynamic shell=null,shortcut=null;
  try{
   shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
   shortcut=shell.CreateShortcut(path);
   return resolved[path]=shortcut.TargetPath;
  }catch{
   return path;
  }finally{
   if(shortcut!=null)Marshal.FinalReleaseComObject(shortcut);
   if(shell!=null)Marshal.FinalReleaseComObject(shell);
  }
 }
 static StackPanel Axis(bool col){
  return new StackPanel{
   Orientation=col?Orientation.Vertical:Orientation.Horizontal,
   HorizontalAlignment=HorizontalAlignment.Center,
   VerticalAlignment=VerticalAlignment.Center
  };
 }
 int IconSize(string model){
  // With Config.Size 20, Models[3] gives 15 (the floor beats 11), Models[1] gives 23, and the
  // other models give 20.
  return model==Models[3]?Math.Max(15,Config.Size-9):model==Models[1]?Config.Size+3:Config.Size;
 }
 Button Tile(string model,bool col,FrameworkElement image,string tip,Action run,bool active=false){
  int s=IconSize(model);
  bool small=model==Models[3], minimal=model==Models[1];
  // d is the tile's extent along the bar. With s 20, a normal model and Gap 4, d is 35, so a row
  // tile is 35 by 29 and a column tile is 27 by 35.
  int d=s+(small?7:11)+Config.Gap;
  Grid tile=new Grid{Width=col?s+7:d,Height=col?d:s+9};
  Add(tile,image);
  if(active&&Config.Indicators){
   Border marker=new Border{
    Background=model==Models[2]?BrushFromHex("#5AB9FF"):red,
    CornerRadius=new CornerRadius(2),
    Width=col?3:minimal?4:12,
    Height=col?12:3,
    VerticalAlignment=col?VerticalAlignment.Center:VerticalAlignment.Bottom,
    HorizontalAlignment=col?HorizontalAlignment.Right:HorizontalAlignment.Center,
   };
   Add(tile,marker);
  }
  // Models[6] adds a shadow, white on light themes and black otherwise.
  if(model==Models[6])image.Effect=new DropShadowEffect{Color=light?Colors.White:Colors.Black,BlurRadius=5,ShadowDepth=1,Opacity=.75};
  Button b=Btn(tile,run,null,null,small?4:10);
  b.ToolTip=tip;
  if(Config.BarMotion){
   var scale=new ScaleTransform();
   var lift=new TranslateTransform();
   var transforms=new TransformGroup();
   transforms.Children.Add(scale);
   transforms.Children.Add(lift);
   image.RenderTransform=transforms;
   image.RenderTransformOrigin=new Point(.5,.5);
   Action<bool>hover=delegate(bool on){
    // With animation off, clearing each animation drops the transforms back to their base values.
    if(!Animated){
     scale.BeginAnimation(ScaleTransform.ScaleXProperty,null);scale.BeginAnimation(ScaleTransform.ScaleYProperty,null);
     lift.BeginAnimation(TranslateTransform.XProperty,null);lift.BeginAnimation(TranslateTransform.YProperty,null);
     return;
    }
    // Hover scale: Ampliar gives 1.36 for minimal and 1.2 otherwise, Gota gives 1.11, and any
    // other effect gives 1.04.
    double target=on?(Config.DockEffect=="Ampliar"?(minimal?1.36:1.2):Config.DockEffect=="Gota"?1.11:1.04):1;
    // Ampliar only scales; other effects also shift the icon by 2 or 4 units, negative when docked
    // at Base or Direita, along X in a column and along Y in a row.
    double distance=on&&Config.DockEffect!="Ampliar"?(Config.DockPos=="Base"||Config.DockPos=="Direita"?-1:1)*(small?2:4):0;
    var moveMotion=new DoubleAnimation(distance,TimeSpan.FromMilliseconds(Config.Speed))
    {EasingFunction=Config.DockEffect=="Gota"?
     (IEasingFunction)new BackEase{Amplitude=.6,EasingMode=EasingMode.EaseOut}:new QuadraticEase{EasingMode=EasingMode.EaseOut}};
    lift.BeginAnimation(col?TranslateTransform.XProperty:TranslateTransform.YProperty,moveMotion);
    // The scale duration is fixed, 175 ms for minimal and 105 ms otherwise, while the shift
    // follows Config.Speed.
    var motion=new DoubleAnimation(target,TimeSpan.FromMilliseconds(minimal?175:105))
    {EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut}};
    scale.BeginAnimation(ScaleTransform.ScaleXProperty,motion);
    scale.BeginAnimation(ScaleTransform.ScaleYProperty,motion);
   };
   b.MouseEnter+=delegate{hover(true);};
   b.MouseLeave+=delegate{hover(false);};
  }
  return b;
 }
 void FillApps(DockView d,string model,bool col,bool preview){
  StackPanel p=d.Apps;
  p.Children.Clear();d.Items.Clear();
  // The cast applies after division: a 1920-wide area with s 20 and Gap 4 gives (int)53.3-9=44,
  // clamped to 12.
  int s=IconSize(model),slots=(int)((col?DockArea(d.Monitor).Height:DockArea(d.Monitor).Width)/(s+12+Config.Gap))-9;
  slots=Math.Max(1,Math.Min(12,slots));
  HashSet<string> used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // A preview shows at most three pins and attaches no handlers.
  foreach(string pin in preview?Config.Pins.Take(3):Config.Pins.Take(slots)){
   Entry x=GetEntry(pin);
   string path=ResolvePin(pin),pinned=pin;
   // When resolution gives nothing usable (empty, still a shortcut, or Update.exe), a running
   // window is matched by file name or by a title of the form "name - …" or "… - name", and the
   // pin itself is the fallback.
   if(string.IsNullOrEmpty(path)||path.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase)||string.Equals(Path.GetFileName(path),"Update.exe",StringComparison.OrdinalIgnoreCase)){
    string name=Path.GetFileNameWithoutExtension(pin);
    Target match=targets.FirstOrDefault(candidate=>
     Path.GetFileNameWithoutExtension(candidate.Path).Equals(name,StringComparison.OrdinalIgnoreCase)||
     candidate.Title.StartsWith(name+" -",StringComparison.OrdinalIgnoreCase)||
     candidate.Title.EndsWith("- "+name,StringComparison.OrdinalIgnoreCase));
    path=match==null?pin:match.Path;
   }
   // Recording the path keeps its running windows from being added again as unpinned tiles below.
   used.Add(path);
   var t=targets.FirstOrDefault(item=>TargetMatchesPath(item,path));
   var b=Tile(model,col,Picture(x,s),x.Name,delegate{OpenPinned(pinned,x,path,t);},t!=null);
   if(!preview){
    HoverWindows(b,t);
    DragPin(b,pin);
    b.MouseRightButtonUp+=delegate(object o,MouseButtonEventArgs e){e.Handled=true;Focus();anchor=b;AppMenu(b,x,t);};
   }
   Add(p,b);d.Items.Add((x,b));
  }
  if(preview)return;
  // Unpinned windows are grouped by executable name, and each group keeps its shortest title. They
  // fill the remaining slots, capped at 7: with 12 slots, five pins leave 7 tiles and ten pins leave
  // 2.
  foreach(Target target in targets
   .Where(item=>!used.Contains(item.Path)&&!ExcludedApp(item.Path))
   .GroupBy(item=>Path.GetFileNameWithoutExtension(item.Path).ToLowerInvariant())
   .Select(items=>items.OrderBy(item=>item.Title.Length).First())
   .Take(Math.Max(0,Math.Min(7,slots-p.Children.Count)))){
   Entry x=new Entry(target.Title,target.Path,"Aplicativos",null,null);
   var b=Tile(model,col,Picture(x,s),target.Title,delegate{ActivateTarget(target);},true);
   HoverWindows(b,target);
   b.MouseRightButtonUp+=delegate(object o,MouseButtonEventArgs e){
    e.Handled=true;
    Focus();
    anchor=b;
    AppMenu(b,x,target);
   };
   Add(p,b);
  }
 }
}
