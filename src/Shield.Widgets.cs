/*
 * Builds the settings page for the floating desktop widgets and creates, places and refreshes the
 * widget windows themselves. Widgets() closes every existing widget window, then calls Widget()
 * once for each enabled widget. Widget() stacks the cards down a left or right column through
 * leftY and rightY and positions each one with FitWidget. TickWidgets then updates the widget
 * texts on a timer and resets that timer's interval on every tick. Moving, scaling or locking a
 * widget writes its Place into Config.Positions and saves it. Weather caches one Open-Meteo result
 * per city, and SyncWin creates or removes the Windows-key binding to match the settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Shell;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Drawing=System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using Microsoft.Win32;

partial class Shield:Application
{
    static readonly string[] pages={"Geral","Shield Search","Inicialização","Aparência","Gaming Bar","Widgets","Desempenho","Segundo plano","Sobre"};
    static readonly string[] glyphs={"\uE80F","\uE721","\uE945","\uE790","\uE7FC","\uECA5","\uE9D9","\uE895","\uE946"};
    static readonly string[] profiles={"Padrão","Econômico","Gaming"};
    static readonly string[] themes={"Forjados Red","Midnight Blue","Monochrome","Claro","Automático"};
    static readonly string[] Models={"Forjados Signature","Minimal Dock","Windows Fluent","Compact Bar","Gaming Pro","Edge Bar","Frost Glass"};
    static readonly string[] Edges={"Base","Topo","Esquerda","Direita"};
    static uint ownProcessId=(uint)Process.GetCurrentProcess().Id;
    static string Exe=Assembly.GetExecutingAssembly().Location;
    static Drawing.Icon icon=Drawing.Icon.ExtractAssociatedIcon(Exe);
    static readonly int build=ReadBuild();
    /// <summary>
    /// One client is shared by every request. Its 10-second timeout bounds each Open-Meteo call in
    /// Weather, and Weather logs a failure instead of throwing it.
    /// </summary>
    static HttpClient web=new HttpClient { Timeout=TimeSpan.FromSeconds(10) };
    string page="Geral", lastToggle="";
    Dictionary<string,string> resolved=new Dictionary<string, string>();
    List<DockView> docks=new List<DockView>();
    List<Target> targets=new List<Target>();
    string lastWindows="", dockPage="Modelos";
    /// <summary>
    /// The GUID in "N" format adds 32 hex digits without hyphens, so each running instance gets a
    /// different name.
    /// </summary>
    readonly string captureName="ShieldFrames"+Guid.NewGuid().ToString("N");
    readonly object frameLock=new object();
    int timeColumn=-1, pidColumn=-1;
    Queue<double> periods=new Queue<double>();
    /// <summary>
    /// These readings start at -1. Dial.Set draws any negative value as an empty arc and does not
    /// animate it.
    /// </summary>
    double cpu=-1, ram=-1, gpu=-1, disk=-1, dpi=1;
    double temp=double.NaN;
    List<Action> meters=new List<Action>();
    readonly List<IntPtr> thumbnails=new List<IntPtr>();
    string effective="Menu da bandeja", category="Tudo", mode="";
    Dictionary<string,Entry[]> cache=new Dictionary<string,Entry[]>();
    Dictionary<string,ImageSource> icons=new Dictionary<string,ImageSource>(StringComparer.OrdinalIgnoreCase);
    Dictionary<string,List<Image>> waiting=new Dictionary<string,List<Image>>(StringComparer.OrdinalIgnoreCase);
    readonly BlockingCollection<string> jobs=new BlockingCollection<string>();
    Entry[] index=new Entry[0];
    string state="Preparando o índice…";
    FileSystemWatcher[] watchers=new FileSystemWatcher[0];
    readonly ConcurrentDictionary<string,int> changes=new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    bool testDesktop=true;
    Dictionary<string,Window> widgets=new Dictionary<string,Window>();
    /// <summary>
    /// Cache for Weather: cityKey is the normalised city last requested and weatherResult is its
    /// formatted text, or "" until a lookup succeeds.
    /// </summary>
    string cityKey="", weatherResult="";

    /// <summary>
    /// Clamps the top-left corner so a box of the given size stays inside the area. Max is applied
    /// last, so a box larger than the area sticks to the left or top edge. Example: area 0–1920
    /// wide, width 300, x=1800 gives Min(1800,1620)=1620, which is then kept by Max(0,1620).
    /// </summary>
    static Point Confine(Rect area,Size size,double x,double y)
    {
        return new Point(Math.Max(area.Left,Math.Min(x,area.Right-size.Width)),Math.Max(area.Top,Math.Min(y,area.Bottom-size.Height)));
    }

    /// <summary>
    /// The area is looked up from a point 45 to the right of and 28 below the stored corner, not
    /// from the corner itself.
    /// </summary>
    void FitWidget(Window w,Place pos,bool save)
    {
        Rect area=Nearest(pos.X+45,pos.Y+28);
        FrameworkElement content=(FrameworkElement)w.Content;
        // The per-widget scale is clamped to 0.5–2 and multiplied by the global zoom. Example:
        // Scale 1.5 with Zoom 125 gives 1.875.
        double factor=Math.Max(.5,Math.Min(2,pos.Scale))*Config.Zoom/100;
        content.LayoutTransform=new ScaleTransform(factor,factor);
        // Measuring against infinite space gives the natural scaled size of the content.
        Size available=new Size(double.PositiveInfinity,double.PositiveInfinity);
        content.Measure(available);
        double fit=Math.Min(1,Math.Min(area.Width/content.DesiredSize.Width,area.Height/content.DesiredSize.Height));
        // When the content is larger than the area it is shrunk by the ratio and measured again,
        // so Confine sees the new size. Example: 800 wide in a 640-wide area gives fit 0.8.
        if(fit<1) { content.LayoutTransform=new ScaleTransform(fit*factor,fit*factor);content.Measure(available); }
        Point location=Confine(area,content.DesiredSize,pos.X,pos.Y);
        if(!test) { w.Left=location.X;w.Top=location.Y; }
        // With save set, the clamped position replaces the stored one, so a widget dragged partly
        // off screen is saved at its clamped place.
        if(save) { pos.X=location.X;pos.Y=location.Y;SavePlace(pos); }
    }

    void SavePlace(Place pos)
    {
        // The Place is added only once, because the same object is saved again on each move or
        // resize. The whole config is written every time.
        if(!Config.Positions.Contains(pos)) Config.Positions.Add(pos);
        Config.Save();
    }

    void ResizeWidget(Window w,Place pos,int direction)
    {
        if(!Config.Edit||pos.Locked) return;
        // Each step is 0.1, clamped to 0.5–2 and rounded to one decimal so that repeated additions
        // don't drift. Example: 2.0+0.1 gives 2.1, which is clamped back to 2.
        pos.Scale=Math.Round(Math.Max(.5,Math.Min(2,pos.Scale+direction*.1)),1);
        FitWidget(w,pos,true);
    }

    void WidgetEvents(Window w,Place pos)
    {
        // Only Ctrl+wheel in edit mode on an unlocked widget is consumed. Math.Sign turns any
        // delta into one step per event, and any other wheel input passes through.
        w.PreviewMouseWheel+=(sender,e)=>{
            if(!Config.Edit||pos.Locked||!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            e.Handled=true;
            ResizeWidget(w,pos,Math.Sign(e.Delta));
        };
    }

    bool AnyWidget { get { return Config.Clock||Config.Meter||Config.Stats||Config.Music||Config.Network||Config.Battery||Config.Quick; } }

    void EnableClockBattery()
    {
        // Turns on the two widgets, clears the pause, switches to desktop mode and leaves edit
        // mode before Apply rebuilds the widgets.
        Config.Clock=Config.Battery=true; Config.PauseWidgets=false; Config.WidgetMode=DesktopMode; Config.Edit=false; Apply();
    }

    void WidgetPage()
    {
        // The hint text is chosen from the current mode when the page is built.
        var modes=Group("Exibição dos widgets",Config.WidgetMode==DesktopMode?
            "Aparecem na área de trabalho. Ao abrir o Chrome ou outro aplicativo, os widgets somem. Use Win + D para voltar.":
            (Config.WidgetMode==AlwaysMode?"Ficam sobre os aplicativos. A Gaming Bar tem um controle separado.":"Outras janelas podem cobrir os widgets."));
        // A warning and a one-click recovery button appear when no widget is on or all widgets are
        // suspended.
        if(!AnyWidget||Config.PauseWidgets) { Add(modes,CreateText(!AnyWidget?"Nenhum widget ligado":"Widgets suspensos",12,true,red));Add(modes,Pill("Ativar relógio e bateria na área de trabalho",EnableClockBattery,false)); }
        Choices(modes,Config.WidgetMode,v=>{ Config.WidgetMode=v; },DesktopMode,NormalMode,AlwaysMode);
        Toggle(modes,"Suspender todos os widgets",Config.PauseWidgets,v=>{ Config.PauseWidgets=v; });
        Toggle(modes,"Modo de edição",Config.Edit,v=>{ Config.Edit=v; });
        var guide=CreateText("Na edição, arraste pelo título. Use + e − ou Ctrl + roda do mouse para ajustar cada widget de 50% a 200%.",12,false,muted);
        guide.TextWrapping=TextWrapping.Wrap;
        Add(modes,guide);
        // Clearing every stored Place makes Widget() fall back to the default column layout on the
        // next rebuild.
        if(Config.Positions.Count>0) Add(modes,Pill("Reorganizar widgets",()=>{Config.Positions.Clear();widgetKey=null;Apply();},false));

        var items=Group("Widgets disponíveis","");
        // Turning any widget on also lifts the global pause; otherwise the switch would appear to
        // do nothing.
        Toggle(items,"Relógio e clima",Config.Clock,v=>{ Config.Clock=v;if(v)Config.PauseWidgets=false; });
        Toggle(items,"Desempenho do sistema",Config.Stats,v=>{ Config.Stats=v;if(v)Config.PauseWidgets=false; });
        Toggle(items,"Música em reprodução",Config.Music,v=>{ Config.Music=v;if(v)Config.PauseWidgets=false; });
        Toggle(items,"Tráfego de rede",Config.Network,v=>{ Config.Network=v;if(v)Config.PauseWidgets=false; });
        Toggle(items,"Espaço livre em disco",Config.Meter,v=>{ Config.Meter=v;if(v)Config.PauseWidgets=false; });
        Toggle(items,"Bateria",Config.Battery,v=>{ Config.Battery=v;if(v)Config.PauseWidgets=false; });
        Toggle(items,"Atalhos rápidos",Config.Quick,v=>{ Config.Quick=v;if(v)Config.PauseWidgets=false; });

        // The city is sent only when the button is pressed, not while the user types.
        var weather=Group("Clima opcional","Ao aplicar, a cidade é enviada ao Open-Meteo. API gratuita para avaliação não comercial. Apague o nome para desativar.");
        var city=Field(Config.City);city.MaxLength=80;var dock=new DockPanel();
        // Applying a city also turns the clock on, because Widgets() shows the weather text inside
        // the clock card. Trim turns a blank name into "", which hides the weather.
        Docked(dock,Pill("Aplicar cidade",()=>{Config.City=city.Text.Trim();Config.Clock=true;Apply();},false),Dock.Right);
        Add(dock,Box(city,panel,9,line));Add(weather,dock);
    }

    /// <summary>
    /// Builds one widget window with its header and content. A widget without a stored Place is
    /// laid out in its column: the right column starts 338 from the area's right edge and the left
    /// column 8 from its left edge, at the column's current height.
    /// </summary>
    void Widget(string name,string glyph,UIElement child,bool right,Action hide)
    {
        var area=Area(0);
        var card=new StackPanel{Width=274,Margin=SymmetricThickness(13,10)};
        var header=new DockPanel{Margin=SymmetricThickness(0,3),Background=Brushes.Transparent};
        var icon=CreateIcon(glyph,16,red);icon.Margin=new Thickness(2,0,8,0);
        Docked(header,icon,Dock.Left);
        var pos=Config.Positions.FirstOrDefault(x=>x.Name==name);
        if(pos==null) pos=new Place { Name=name,X=right?area.Right-338:area.Left+8,Y=right?rightY:leftY };
        var w=Frame(name,false,false,false);
        // Widgets stay on top in always mode, or while being edited in desktop mode so they can be
        // reached over other windows.
        w.Topmost=(Config.WidgetMode==AlwaysMode||(Config.Edit&&Config.WidgetMode==DesktopMode))&&!test;
        WidgetEvents(w,pos);
        Action save=()=>{ if(!Config.Positions.Contains(pos)) Config.Positions.Add(pos);Config.Save(); };
        if(Config.Edit)
        {
            Docked(header,Tool("\uE8BB","Ocultar",()=>{hide();Apply();},11),Dock.Right);
            // Locking saves the Place and rebuilds every widget, so the header loses or regains
            // its resize and drag tools.
            Docked(header,Tool(pos.Locked?"\uE72E":"\uE785",pos.Locked?"Desbloquear":"Bloquear",()=>{pos.Locked=!pos.Locked;save();Widgets();},12),Dock.Right);
            if(!pos.Locked)
            {
                Docked(header,Tool("\uE710","Ampliar",()=>ResizeWidget(w,pos,1),11),Dock.Right);
                Docked(header,Tool("\uE738","Reduzir",()=>ResizeWidget(w,pos,-1),11),Dock.Right);
                header.Cursor=Cursors.SizeAll;
                // DragMove returns once the button is released. The new Left and Top are then read
                // back and passed through FitWidget, which clamps and saves them.
                header.MouseLeftButtonDown+=(s,e)=>{ w.DragMove();pos.X=w.Left;pos.Y=w.Top;FitWidget(w,pos,true); };
            }
        }
        Add(header,CreateText(name,12,true));Add(card,header,Rule(false),child);
        // Surface leaves the card at scale 1; FitWidget below applies the widget's scale once.
        Surface(w,card,18,1);
        // A user close is cancelled and turned into hiding the widget. Widgets() removes a window
        // from the dictionary before closing it, and closes during exit are let through. The hide
        // is dispatched after the closing event finishes.
        w.Closing+=(s,e)=>{ if(exiting||!widgets.ContainsKey(name))return;e.Cancel=true;Dispatcher.BeginInvoke(new Action(()=>{hide();Apply();}));};
        // Not saved here, so default positions stay unstored until the widget is moved or resized.
        widgets.Add(name,w);FitWidget(w,pos,false);
        double height=((FrameworkElement)w.Content).DesiredSize.Height;
        // The next widget in the same column starts below this one, overlapping it by 7.
        if(right) rightY+=height-7; else leftY+=height-7;
    }

    void Widgets()
    {
        // Rebuilds every widget from scratch. Stopping the timer first keeps TickWidgets from
        // touching text blocks that are about to be replaced.
        DisconnectDesktop();
        if(widgetTimer!=null)widgetTimer.Stop();
        var previous=widgets.Values.ToArray();
        // The dictionary is cleared before the windows are closed, so the Closing handler sees
        // them as gone and lets them close.
        widgets.Clear();
        foreach(var old in previous) old.Close();
        // When paused or with nothing enabled, no windows or timer are created.
        if(Config.PauseWidgets || !AnyWidget) { Sampling();return; }
        leftY=rightY=Area(0).Top+5;
        if(Config.Clock)
        {
            var dock=new DockPanel();var stack=new StackPanel();
            hour=CreateText(DateTime.Now.ToString("HH:mm"),34,true);day=CreateText(DateTime.Now.ToString("ddd, dd MMM"),12,false,muted);
            Add(stack,hour,day);Docked(dock,stack,Dock.Left);
            if(Config.City!="")
            {
                Docked(dock,Rule(true),Dock.Left);
                weather=CreateText(Config.City,12,true);weather.TextWrapping=TextWrapping.Wrap;
                Add(dock,weather);
            }
            Widget("Relógio","\uE823",dock,true,()=>Config.Clock=false);
        }
        if(Config.Stats)Widget("Desempenho do sistema","\uE9D9",Dials(),false,()=>Config.Stats=false);
        if(Config.Music)Widget("Música em reprodução","\uE8D6",Player(),false,()=>Config.Music=false);
        if(Config.Network)
        {
            net=CreateText("Lendo interfaces…",13,true);
            Widget("Rede","\uE774",net,false,()=>Config.Network=false);
        }
        if(Config.Meter)
        {
            capacity=CreateText("",13,true);capacity.TextWrapping=TextWrapping.Wrap;
            Widget("Armazenamento","\uEDA2",capacity,true,()=>Config.Meter=false);
        }
        if(Config.Battery)
        {
            battery=CreateText("",13,true);
            Widget("Bateria","\uE83F",battery,true,()=>Config.Battery=false);
        }
        if(Config.Quick)
        {
            var row=Row();
            Add(row,Tool("\uE721","Pesquisa",Search,20),Tool("\uE8B7","Documentos",()=>Launch(Environment.GetFolderPath(Environment.SpecialFolder.Personal),false),20),
                Tool("\uE767","Som",()=>Launch("ms-settings:sound",false),20),Tool("\uE774","Rede",()=>Launch("ms-settings:network",false),20),
                Tool("\uE713","Configurações",OpenMain,20));
            Widget("Atalhos rápidos","\uE718",row,true,()=>Config.Quick=false);
        }
        // lastSlow is reset so the first tick refreshes storage and battery without waiting 30
        // seconds.
        lastSlow=DateTime.MinValue;widgetTimer=Timer(2000,TickWidgets);
        WatchDesktop();RefreshVisibility();Sampling();
    }

    void TickWidgets()
    {
        bool idle=paused||Config.Profile!="Padrão";
        // Music or network polls every 2 seconds, or every 9 when paused or outside the "Padrão"
        // profile. Otherwise the timer waits until the next minute. Example: at 12:30:45 it waits
        // 15 seconds, with a minimum of 1.
        widgetTimer.Interval=TimeSpan.FromSeconds(Config.Music||Config.Network?(idle?9:2):Math.Max(1,60-DateTime.Now.Second));
        // Nothing is updated while the widgets are hidden, or while paused with Quiet set.
        if(!widgetsShown||(paused&&Config.Quiet))return;
        if(Config.Clock)
        {
            hour.Text=DateTime.Now.ToString("HH:mm");day.Text=DateTime.Now.ToString("ddd, dd MMM");
            if(Config.City!="")Weather(Config.City,weather);
        }
        if(Config.Music)ReadMedia();
        if(Config.Network)try
        {
            long r=0,s=0;
            // Sums the IPv4 byte counters of every interface that is up, except loopback.
            foreach(var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(t=>t.OperationalStatus==System.Net.NetworkInformation.OperationalStatus.Up&&t.NetworkInterfaceType!=System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
            {
                var st=n.GetIPv4Statistics();r+=st.BytesReceived;s+=st.BytesSent;
            }
            double seconds=(DateTime.UtcNow-networkTime).TotalSeconds;
            // The rate needs an earlier sample, at least 0.2 s elapsed and counters that did not
            // go down, which happens when an interface drops out of the sum. Example: 2,097,152
            // more bytes over 2 s shows 1024.0 KiB/s.
            if(networkTime!=DateTime.MinValue&&seconds>.2&&r>=received&&s>=sent)
                net.Text=string.Format("↓ {0:N1} KiB/s      ↑ {1:N1} KiB/s",(r-received)/1024.0/seconds,(s-sent)/1024.0/seconds);
            received=r;sent=s;networkTime=DateTime.UtcNow;
        }catch{ net.Text="Rede indisponível"; }
        // Storage and battery are refreshed at most once every 30 seconds.
        if((DateTime.UtcNow-lastSlow).TotalSeconds<30) return;
        lastSlow=DateTime.UtcNow;
        // Lists only fixed drives that are ready. 1073741824 is 2^30 bytes per GiB.
        if(Config.Meter)try { capacity.Text=string.Join("\n",DriveInfo.GetDrives().Where(x=>x.DriveType==DriveType.Fixed&&x.IsReady).Select(x=>string.Format("{0}   {1:N1} GiB livres",x.Name,x.AvailableFreeSpace/1073741824.0))); }catch{ capacity.Text="Volume indisponível"; }
        if(Config.Battery)
        {
            var power=System.Windows.Forms.SystemInformation.PowerStatus;
            // BatteryLifePercent is a fraction from 0 to 1, and values outside that range are
            // treated as unknown. P0 formats 0.87 as 87 %.
            battery.Text=power.BatteryChargeStatus.HasFlag(System.Windows.Forms.BatteryChargeStatus.NoSystemBattery)?"Sem bateria identificada":
                        (power.BatteryLifePercent>1||power.BatteryLifePercent<0?"Carga indisponível":power.BatteryLifePercent.ToString("P0")+"   •   "+(power.PowerLineStatus==System.Windows.Forms.PowerLineStatus.Online?"Na tomada":"Bateria"));
        }
    }
    /// <summary>
    /// The key is trimmed and lowercased, so "Lisboa " and "lisboa" share one result. The key is
    /// set before the requests, so later ticks for the same city return at once while a lookup is
    /// running, or after one has failed.
    /// </summary>
    async void Weather(string city,TextBlock target)
    {
        string key=city.Trim().ToLowerInvariant();
        if(cityKey==key){ if(weatherResult!="")target.Text=weatherResult;return;}
        cityKey=key;weatherResult="";
        try
        {
            // Geocodes the city and takes only the first match, with names in Portuguese.
            var place=await Json(new Uri("https://geocoding-api.open-meteo.com/v1/search?name="+Uri.EscapeDataString(city)+"&count=1&language=pt&format=json"));
            if(place==null||place.results==null||place.results.Length==0)return;
            var value=place.results[0];
            // Invariant culture keeps a dot as the decimal separator even under a comma-decimal
            // culture.
            var forecast=await Json(new Uri("https://api.open-meteo.com/v1/forecast?latitude="+value.latitude.ToString(CultureInfo.InvariantCulture)+"&longitude="+value.longitude.ToString(CultureInfo.InvariantCulture)+"&current=temperature_2m&timezone=auto"));
            // A lookup overtaken by another city stores nothing. The temperature is rounded to whole
            // degrees.
            if(cityKey!=key)return;
            weatherResult=value.name+"   "+Math.Round((double)forecast.current.temperature_2m)+"°C";
            target.Text=weatherResult;
        }
        catch(Exception ex) { Settings.Log("Clima: "+ex.Message); }
    }

    bool WinActive { get { return win!=null&&win.Active; } }

    void StopWin() { if(win!=null) { win.Dispose();win=null; } }

    void SyncWin()
    {
        // The binding is removed in test or bench runs, during exit, or when the setting is off.
        // It is created only once while it is enabled.
        if(test||bench||exiting||!Config.WinSearch) { StopWin();return; }
        if(win!=null) return;
        // The key callback is marshalled to the UI thread and toggles the search window, doing
        // nothing if the app is exiting or the binding has gone inactive.
        win=new WinBinding(()=>Dispatcher.BeginInvoke(new Action(()=>{ if(exiting||!WinActive) return; if(search!=null)CloseSearch();else Search(); })));
        if(!WinActive) Settings.Log("Tecla Windows indisponível. Atalho alternativo mantido.");
    }

    static List<NotificationArea.Entry> NotificationEntries() { return NotificationArea.Read(); }

    static bool IsOverflowEntry(NotificationArea.Entry x) { return x.Overflow; }

    static bool IsOverflowGroup(IGrouping<bool,NotificationArea.Entry> x) { return x.Key; }

    void ResetToOriginal() { CloseBackground();SetMode("Original"); }

    /// <summary>
    /// Reindexes on every tenth call, unless a change is already in progress.
    /// </summary>
    void ReindexPeriodically(int i) { if(i%10==0&&!changing) Reindex(); }

    static string TargetPath(Target t) { return t.Path; }

    static Target FirstTargetInGroup(IGrouping<string,Target> g) { return g.First(); }

    /// <summary>
    /// SendMediaCommand gets -1, 0 or 1 for previous, play/pause and next.
    /// </summary>
    void PreviousTrack() { SendMediaCommand(-1); }

    void PlayPauseMedia() { SendMediaCommand(0); }

    void NextTrack() { SendMediaCommand(1); }

    /// <summary>
    /// An empty Path marks a target without a path.
    /// </summary>
    static bool HasPath(Target x) { return x.Path!=""; }

    static bool IsGameEntry(Entry x) { return x.Kind=="Jogos"; }

    /// <summary>
    /// StartsWith(string) uses a culture-sensitive, case-sensitive comparison.
    /// </summary>
    static bool IsSteamEntry(Entry x) { return x.Path.StartsWith("steam://"); }

    static bool IsEpicEntry(Entry x) { return x.Path.StartsWith("com.epicgames.launcher:"); }

    class Target
    {
        public IntPtr H;
        public string Title;
        public string Path;
        public uint Id;
    }

    /// <summary>
    /// Draws an arc for Level with a 4-pixel round-capped pen. The pen is frozen because it never
    /// changes.
    /// </summary>
    sealed class Dial:FrameworkElement
    {
        readonly Pen ink;

        public Dial(Brush color)
        {
            ink=new Pen(color,4){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
            ink.Freeze();
        }

        public void Set(double value,int ms)
        {
            // The currently shown value, possibly mid-animation, is read before the animation is
            // cleared, so a new animation continues from what is on screen.
            double from=(double)GetValue(Level);
            BeginAnimation(Level,null);
            // Negative values are stored as 0. FillBehavior.Stop makes this base value the one
            // that remains once the animation ends.
            SetValue(Level,Math.Max(0d,value));
            if(ms>0&&value>=0)
                BeginAnimation(Level,new DoubleAnimation(from,value,TimeSpan.FromMilliseconds(ms)){FillBehavior=FillBehavior.Stop,EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut}});
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawGeometry(null,ink,Arc((double)GetValue(Level)));
        }

        /// <summary>
        /// AffectsRender makes each animated change of Level redraw the arc.
        /// </summary>
        static readonly DependencyProperty Level=DependencyProperty.Register("Level",typeof(double),typeof(Dial),new FrameworkPropertyMetadata(0d,FrameworkPropertyMetadataOptions.AffectsRender));
    }

    partial class DockView
    {
        public Window W;
        public int Monitor;
        public StackPanel Apps;
        public TextBlock Clock, Stats;
        public DispatcherTimer Delay, EdgeTimer;
        public bool Hidden;
        public Button Start, TrayArrow;
        public double Scale;
    }
}
