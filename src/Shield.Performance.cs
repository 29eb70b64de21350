/*
 * Measures the frame rate of the foreground full-screen process, drives the system media session
 * and builds the bar's settings page. For frame rate, CheckFps launches a hash-checked capture
 * tool with stdout redirected. ParseFrame turns its CSV lines into a rolling window of frame
 * periods, and FrameRate reads that window; frameLock guards that state, and StopFps clears it.
 * ReadPlayer and CommandMedia use the WinRT media transport controls through AwaitOp to fill the
 * fields Player creates. Sampling reschedules the measurement timers from the profile and
 * full-screen state, while BarPage renders one of four tabs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Globalization;
using System.IO.Compression;
using IO = System.IO;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using Imaging = System.Windows.Media.Imaging;
using Diagnostics = System.Diagnostics;
using MediaControl = Windows.Media.Control;
using Streams = Windows.Storage.Streams;



partial class Shield : System.Windows.Application {

// Offline SHA-256 verification of the extracted presentation-monitoring tool.
// Verification occurs before every launch and keeps FPS measurement
// disabled when the expected identity is absent or altered.
static bool CorrectTool(string path) {
 // A missing file counts as a mismatch, so PreparePm extracts it instead of failing.
 if(!File.Exists(path)) return false;
 // The digest is formatted by BitConverter.ToString as uppercase hex pairs with dashes, and the
 // dashes are removed, so `expected` must be in that exact form because the comparison is ordinal.
 using(SHA256 sha=SHA256.Create())using(FileStream f=File.OpenRead(path))
  return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","")==expected;
}

// Extracts the embedded tool when it is missing or altered; the hash is
// checked before the process is launched.
string PreparePm() {
 // The folder is created first because File.Create in the extraction loop fails if Settings.Root
 // does not exist.
 string dest=IO.Path.Combine(Settings.Root,"PresentMon-2.6.1.exe");
 Directory.CreateDirectory(Settings.Root);
 // Both the license and the executable are copied from manifest resources, and File.Create
 // truncates any existing copy.
 if(!CorrectTool(dest)) { Assembly a=Assembly.GetExecutingAssembly();
  foreach(string r in new[]{"PresentMon-LICENSE.txt","PresentMon-2.6.1.exe"}) using(Stream s=a.GetManifestResourceStream(r),f=File.Create(IO.Path.Combine(Settings.Root,r))) s.CopyTo(f);
 }
 // The check is repeated after extraction. If the embedded copy does not match either, the throw
 // reaches CheckFps, which logs it and waits two minutes before trying again.
 if(!CorrectTool(dest)) throw new IOException("PresentMon inválido");
 return dest;
}

// Keeps the last 100 frame periods of the tracked process; the rate is the
// inverse of their average.
void ParseFrame(string line) {
 // After a reset, the first non-empty line is taken as the header: the column positions are found
 // by name, ignoring case, and the line itself is not recorded.
 if(string.IsNullOrWhiteSpace(line))return; string[] c=line.Split(',');
 if(timeColumn<0){timeColumn=Array.FindIndex(c,x=>x.Trim().Equals("msBetweenPresents",StringComparison.OrdinalIgnoreCase));pidColumn=Array.FindIndex(c,x=>x.Trim().Equals("ProcessID",StringComparison.OrdinalIgnoreCase));return;}
 uint pid;double ms;
 // Rows are dropped when they are too short, belong to another process or fail to parse, and when
 // the period is at or below zero or above 5000 ms. The invariant culture keeps '.' as the decimal
 // separator in any locale.
 if(pidColumn<0||c.Length<=Math.Max(timeColumn,pidColumn)||!uint.TryParse(c[pidColumn],out pid)||pid!=pmPid||!double.TryParse(c[timeColumn],NumberStyles.Float,CultureInfo.InvariantCulture,out ms)||ms<=0||ms>5000)return;
 // The queue holds at most 100 periods, so the 101st entry evicts the oldest. `latest` lets
 // FrameRate detect a stalled stream.
 periods.Enqueue(ms); if(periods.Count>100) periods.Dequeue(); latest=DateTime.UtcNow;
}
/// <summary>
/// The rate needs at least two periods and a frame within the last 3 seconds; otherwise a dash is
/// shown. For example, an average of 16.67 ms gives 1000/16.67 ≈ 59.99, which rounds to "60".
/// </summary>
string FrameRate() { lock(frameLock){ return periods.Count>1&&(DateTime.UtcNow-latest).TotalSeconds<3 ? Math.Round(1000/periods.Average()).ToString() : "—"; } }
void StopFps() {
 // The process is captured before the shared state is cleared under the lock. Any pending output
 // callback then sees presentMon != current and discards its line, and the column indexes reset so
 // the next session reads a fresh header.
 Diagnostics.Process p=presentMon; lock(frameLock){ presentMon=null; pmPid=0; periods.Clear(); timeColumn=pidColumn=-1; } if(p==null)return;
 // The stop helper is launched only if its executable still passes the hash check, and it gets up
 // to 900 ms.
 try { if(!p.HasExited){ // Ask the running session to stop through a second
  // instance of the verified tool, and kill it only as a fallback.
  string exe=p.StartInfo.FileName; if(CorrectTool(exe)) using(Diagnostics.Process stop=Diagnostics.Process.Start(new Diagnostics.ProcessStartInfo(exe,"--session_name "+captureName+" --terminate_existing_session"){UseShellExecute=false,CreateNoWindow=true})) stop.WaitForExit(900);
  // If the capture has not exited within 850 ms it is killed. Errors are logged by type name only,
  // and the process is disposed on every path.
  if(!p.WaitForExit(850))p.Kill(); } } catch(Exception e){Settings.Log(e.GetType().Name);} finally { p.Dispose(); }
}
void CheckFps() {
 // Capture runs only while Full() reports full screen and Config.Quiet is off; otherwise any
 // running capture is stopped.
 if(!Full()||Config.Quiet) { if(presentMon!=null)StopFps(); return; }
 // A foreground window owned by this process, or one whose process id resolves to 0, is ignored.
 uint fw; GetWindowThreadProcessId(GetForegroundWindow(),out fw); if(fw==ownProcessId||fw==0)return;
 // A live capture of the same process is kept. Otherwise it is stopped, and a new one waits until
 // the retryPm back-off has passed.
 if(presentMon!=null&&pmPid==fw&&!presentMon.HasExited)return; if(presentMon!=null) StopFps(); if(DateTime.UtcNow<retryPm)return;
 // The tool ends itself when the target process exits or after 120 timed seconds. Because retryPm
 // is only 45 s after start, a timed-out capture is restarted on the next check.
 try { presentMon=new Diagnostics.Process{StartInfo=new Diagnostics.ProcessStartInfo(PreparePm(),"--process_id "+fw+" --session_name "+captureName+" --v1_metrics --output_stdout --no_console_stats --no_track_input --no_track_gpu --no_track_display --terminate_on_proc_exit --timed 120 --terminate_after_timed"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}};
  // The handler closes over `current` and compares it with presentMon under the lock, so output
  // from a replaced process is never parsed. Stderr is read with an empty handler.
  Diagnostics.Process current=presentMon;pmPid=fw;current.OutputDataReceived+=delegate(object o,Diagnostics.DataReceivedEventArgs e){lock(frameLock)if(presentMon==current)ParseFrame(e.Data);};current.ErrorDataReceived+=delegate(object o,Diagnostics.DataReceivedEventArgs e){};current.Start();current.BeginOutputReadLine();current.BeginErrorReadLine();retryPm=DateTime.UtcNow.AddSeconds(45);
 } catch(Exception e){Settings.Log("FPS "+e.GetType().Name);StopFps();retryPm=DateTime.UtcNow.AddMinutes(2);}
}
/// <summary>
/// Adapts a WinRT async operation to a Task through a TaskCompletionSource. Completed sets the
/// result, Error sets ErrorCode (or an InvalidOperationException if that throws), and any other
/// status becomes an OperationCanceledException.
/// </summary>
static async Task<T> AwaitOp<T>(Windows.Foundation.IAsyncOperation<T> op){var tcs=new TaskCompletionSource<T>();op.Completed=delegate(Windows.Foundation.IAsyncOperation<T> done,Windows.Foundation.AsyncStatus s){if(s==global::Windows.Foundation.AsyncStatus.Completed)tcs.SetResult(done.GetResults());else if(s==global::Windows.Foundation.AsyncStatus.Error){try{tcs.SetException(done.ErrorCode);}catch{tcs.SetException(new InvalidOperationException("GSMTC falhou"));}}else tcs.SetException(new OperationCanceledException());};return await tcs.Task;}
/// <summary>
/// Builds the player layout and stores the cover, text, controls and progress elements in fields
/// that ReadPlayer updates later. Clearing trackKey makes the next read rebuild the cover.
/// </summary>
FrameworkElement Player() {
 StackPanel panel=new StackPanel();
 DockPanel d=new DockPanel(); cover=new Image{Width=56,Height=56,Margin=new Thickness(0,0,12,0),Visibility=Visibility.Collapsed}; Docked(d,cover,Dock.Left);
 StackPanel text=new StackPanel(); track=CreateText("Consultando o Windows…",14,true); artist=CreateText("",12,false,muted); controls=Row(); Add(text,track,artist,controls); Add(d,text);
 // The progress fill starts at zero width; ReadPlayer later sets it to between 0 and 280.
 progress=Box(null,red,3,null,0);progress.Height=3;progress.HorizontalAlignment=HorizontalAlignment.Left;progress.Width=0;
 Border rail=Box(progress,line,3,null,0);rail.Margin=SymmetricThickness(0,5);Add(panel,d,rail);
 trackKey="";denied=false;
 return panel;
}
/// <summary>
/// Command 0 skips back, 1 toggles playback and 2 skips forward. For command 1, the session's title
/// must still equal the displayed text, or it returns without acting or refreshing. Playing pauses,
/// Paused plays, and any other status uses the toggle call. Errors are swallowed.
/// </summary>
async void CommandMedia(int cmd){
 try{var session=(await AwaitOp(MediaControl.GlobalSystemMediaTransportControlsSessionManager.RequestAsync())).GetCurrentSession();if(cmd==0)await AwaitOp(session.TrySkipPreviousAsync());if(cmd==1){var info=await AwaitOp(session.TryGetMediaPropertiesAsync());if((string.IsNullOrWhiteSpace(info.Title)?session.SourceAppUserModelId:info.Title)!=track.Text)return;var status=session.GetPlaybackInfo().PlaybackStatus;if(status==MediaControl.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)await AwaitOp(session.TryPauseAsync());else if(status==MediaControl.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused)await AwaitOp(session.TryPlayAsync());else await AwaitOp(session.TryTogglePlayPauseAsync());}if(cmd==2)await AwaitOp(session.TrySkipNextAsync());ReadPlayer();}catch(Exception){}
}
async void ReadPlayer() {
 try {
  var session=(await AwaitOp(MediaControl.GlobalSystemMediaTransportControlsSessionManager.RequestAsync())).GetCurrentSession();
  // With no current session, the text shows the empty state, the cover and progress are hidden and
  // the buttons removed, and trackKey is cleared so the next session rebuilds the cover.
  if(session==null){track.Text="Nenhuma mídia ativa";artist.Text="Player compatível com SMTC necessário";cover.Visibility=System.Windows.Visibility.Collapsed;trackKey="";progress.Visibility=Visibility.Collapsed;controls.Children.Clear();return;}
  var info=await AwaitOp(session.TryGetMediaPropertiesAsync());denied=false;
  track.Text=string.IsNullOrWhiteSpace(info.Title)?session.SourceAppUserModelId:info.Title;artist.Text=info.Artist??"";
  // The key combines title, artist, app id and whether a thumbnail exists, for example
  // "Song|Artist|App|True". Only a change to it rebuilds the cover area.
  string key=track.Text+"|"+artist.Text+"|"+session.SourceAppUserModelId+"|"+(info.Thumbnail!=null);
  // The dock is rebuilt with a placeholder glyph, chosen by whether Match returns any result, in
  // the cover's place until a thumbnail loads.
  if(key!=trackKey){ trackKey=key;cover.Source=null;cover.Visibility=System.Windows.Visibility.Collapsed;TextBlock logo=CreateIcon(Match("Spotify").Length==0?"\uE93C":"\uE9D9",24,muted);logo.Width=cover.Width;logo.Height=cover.Height;logo.TextAlignment=TextAlignment.Center;logo.VerticalAlignment=VerticalAlignment.Center;FrameworkElement text=(FrameworkElement)track.Parent;DockPanel d=(DockPanel)text.Parent;d.Children.Clear();d.Children.Add(text);Docked(d,logo,Dock.Left);
   // The thumbnail is read fully into memory, decoded with OnLoad caching and frozen. It is
   // applied only if trackKey still equals key after the awaits, so a late image never replaces a
   // newer track. Any failure leaves the placeholder.
   if(info.Thumbnail!=null)try{using(var sm=await AwaitOp(info.Thumbnail.OpenReadAsync()))using(var r=new Streams.DataReader(sm.GetInputStreamAt(0))){await AwaitOp(r.LoadAsync((uint)sm.Size));byte[] b=new byte[sm.Size];r.ReadBytes(b);var bi=new Imaging.BitmapImage();bi.BeginInit();bi.StreamSource=new IO.MemoryStream(b);bi.CacheOption=Imaging.BitmapCacheOption.OnLoad;bi.EndInit();bi.Freeze();if(trackKey==key){cover.Source=bi;d.Children.Remove(logo);Docked(d,cover,Dock.Left);cover.Visibility=System.Windows.Visibility.Visible;}}}catch(Exception){}}
  var props=session.GetTimelineProperties();
  // The width is 280 × position / end, clamped to 0–280. For example, 90 s of 180 s gives 140, and
  // an end time of zero gives 0.
  progress.Visibility=Visibility.Visible;progress.Width=props.EndTime.TotalSeconds>0?Math.Max(0,Math.Min(280*props.Position.TotalSeconds/props.EndTime.TotalSeconds,280)):0;
  // The buttons are rebuilt on every refresh so the middle glyph follows the Playing status. With
  // Size 40, each button is 32.8 px wide with a corner radius of 6.56.
  controls.Children.Clear();var playback=session.GetPlaybackInfo();double radius=Config.Size*.82/5;foreach(Tuple<int,string,Action> button in new Tuple<int,string,Action>[]{Tuple.Create(0,"\uE892",(Action)delegate{CommandMedia(0);}),Tuple.Create(1,playback.PlaybackStatus==MediaControl.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing?"\uE769":"\uE768",(Action)delegate{CommandMedia(1);}),Tuple.Create(2,"\uE893",(Action)delegate{CommandMedia(2);})}){ Border b=AppIcon(null,button.Item2,button.Item3,radius);b.BorderThickness=new Thickness();b.Background=Brushes.Transparent;b.Width=b.Height=Config.Size*.82;b.Margin=new Thickness(button.Item1==1?2:0);controls.Children.Add(b);}
 } catch(Exception ex) { if(!denied)try{track.Text="Música indisponível";artist.Text=Settings.Root+"\\diag.txt";File.WriteAllText(Settings.Root+"\\diag.txt",ex.GetType().FullName+": "+ex.GetBaseException().Message);}catch{} }
}

void InitPerformance(){
 // The starting intervals are placeholders that Sampling replaces. The 450 ms quiet timer polls
 // for full-screen changes.
 samples=Timer(1500,Measure);slow=Timer(7000,Hardware);
 quiet=Timer(450,delegate{
  // On a full-screen transition, paused flips, the bar is hidden or shown when Quiet is set, and
  // the timers are re-planned. Otherwise Sampling runs only when RefreshVisibility returns true.
  bool hidden=Full();if(hidden!=paused){paused=hidden;if(Config.Quiet)BarVisibility(!hidden);RefreshVisibility();Sampling();return;}
  if(RefreshVisibility())Sampling();
 });
}
void StopPerformance(){DisconnectDesktop();samples.Stop();slow.Stop();quiet.Stop();if(widgetTimer!=null)widgetTimer.Stop();}
void Sampling(){
 // A null `samples` timer means InitPerformance has not run yet.
 if(samples==null)return;
 samples.Stop();slow.Stop();quiet.Stop();
 // Full-screen polling runs only while a dock window or widgets exist; otherwise paused is forced
 // off.
 if(DockWindow!=null||widgets.Count>0){quiet.Start();if(paused&&Config.Quiet)BarVisibility(false);} else paused=false;
 bool active=main.IsVisible&&page=="Desempenho"&&main.WindowState!=WindowState.Minimized;
 // When the page is not visible and neither pro stats nor widget stats need data, both sampling
 // timers stay stopped.
 if(!active&&((!IsPro||!Config.ProStats||paused&&Config.Quiet)&&(!widgetsShown||!Config.Stats||Config.PauseWidgets||paused&&Config.Quiet)))return;
 // Paused uses 8 s; the "Padrão" profile uses 1 s, "Gaming" 5 s and any other profile 4 s. The
 // slow timer uses 6 s with the 1 s profile and 18 s otherwise, so "Gaming" gives 5 s and 18 s.
 int seconds=paused?8:(Config.Profile=="Padrão"?1:(Config.Profile=="Gaming"?5:4));
 samples.Interval=TimeSpan.FromSeconds(seconds);slow.Interval=TimeSpan.FromSeconds(seconds==1?6:18);
 // Both measurements also run immediately, so values appear without waiting a full interval.
 samples.Start();slow.Start();Measure();Hardware();
}

/// <summary>
/// Clicking a tab sets dockPage and calls Paint(true), which calls this method again to draw the
/// chosen tab.
/// </summary>
void BarPage() {
 StackPanel section=Row();section.Margin=new Thickness(0,0,0,12);
 string[] tabs={"Modelos","Integração","Layout","Opções"};
 foreach(string name in tabs){string tab=name;Button button=Pill(tab,delegate{dockPage=tab;Paint(true);},dockPage==tab);button.Padding=SymmetricThickness(15,6);Add(section,button);}
 Add(body,section);
 if(dockPage=="Modelos") {
 // The row count is half the model count rounded up, so 7 models give 4 rows.
 System.Windows.Controls.Primitives.UniformGrid models=new System.Windows.Controls.Primitives.UniformGrid{Columns=2,Rows=(Models.Length+1)/2};
 // Sorting descending on a boolean key puts Models[6] first, and the stable sort keeps the other
 // models in their order.
 foreach(string name in Models.OrderByDescending(x=>x==Models[6])) {
  bool active=Config.Model==name;
  StackPanel cell=new StackPanel();
  DockPanel label=new DockPanel{Margin=new Thickness(4,3,4,1)};
  if(active)Docked(label,CreateIcon("\uE73E",13,red),Dock.Right);
  Add(label,CreateText(name,13,true));
  DockView view=new DockView{Monitor=0};
  // Models[5] previews at 580 wide and the others at 480. The Viewbox scales each into the 36 px
  // thumbnail, and the preview ignores hit testing so clicks reach the tile.
  FrameworkElement sample=DockContent(view,name,false,true,name==Models[5]?580:480);
  Viewbox preview=new Viewbox{Child=sample,Stretch=System.Windows.Media.Stretch.Uniform,Margin=SymmetricThickness(6,4),IsHitTestVisible=false};
  LinearGradientBrush gradient=new LinearGradientBrush(((SolidColorBrush)BrushFromHex(light?"#D1D6E1":"#252730")).Color,((SolidColorBrush)BrushFromHex(light?"#F4E3EB":"#391922")).Color,28);
  Border thumbnail=Box(preview,gradient,8,null,0);thumbnail.Height=36;
  Add(cell,thumbnail,label);
  Button tile=Btn(cell,delegate{SetModel(name);},active?tint:panel,active?red:null,12,6,6);
  tile.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;tile.Margin=new Thickness(3);tile.ToolTip="Aplicar "+name;
  Add(models,tile);
 }
 // The description depends on the build number being at least 22621 and Config.Glass being
 // non-zero.
 if(Config.Model==Models[6])
  Numeric(Group("Frost Glass",build>=22621&&Config.Glass!=0?"Fundo acrílico quando disponível.":"Vidro translúcido com degradê suave. Desfoque do sistema indisponível ou desligado."),"Opacidade",Config.FrostOpacity,8,80,2,delegate(int v){Config.FrostOpacity=v;},"%");
 Add(body,models);
 // Returning here keeps the other tabs' content from being added.
 TextBlock current=CreateText("Modo atual  ·  "+Config.Mode+"     /     "+Config.DockPos,12,true,muted);current.Margin=SymmetricThickness(5,8);Add(body,current);return; }

 if(dockPage=="Integração"){
 StackPanel integration=Group("Integração com o Windows","Substituição é o modo recomendado. Requer sua autorização e ativa a recuperação automática.");
 // `replace` is declared before it is assigned so the click delegate can pass that same button to
 // AskReplace.
 Button replace=null;replace=Item("\uE8A9","Substituição   ·   recomendada",delegate{AskReplace(replace);},replacing);
 Add(integration,replace,Item("\uE8A7","Complementar   ·   usar as duas barras",()=>SetMode("Complementar"),Config.Mode=="Complementar"),Item("\uE7F8","Original   ·   somente Windows",()=>SetMode("Original"),!Config.Bar));
 StackPanel display=Group("Exibição da barra","A barra reserva espaço nas janelas maximizadas. No modo automático, aproxime o mouse da borda para abrir.");
 // Either choice also sets Config.Top to true.
 Choices(display,Config.Hide?"Ao passar o mouse":"Fixa",delegate(string v){Config.Hide=v!="Fixa";Config.Top=true;},"Fixa","Ao passar o mouse");
 Numeric(display,"Tamanho da barra",Config.DockScale,60,120,2,delegate(int v){Config.DockScale=v;},"%");
 StackPanel search=Group("Iniciar e pesquisa","O escudo e o atalho adicional abrem a pesquisa. Desative a opção abaixo para voltar ao Iniciar.");
 WinOption(search);
 Add(search,Item("\uE721","Atalho do Shield   ·   "+effective,()=>Navigate("Shield Search"),false),Item("\uE713","Barra de tarefas do Windows",()=>Launch("ms-settings:taskbar",false),false));
 return;
 }
 
 if(dockPage=="Layout"){
 StackPanel positioning=Group("Posição e alinhamento","");
 Choices(positioning,Config.DockPos,delegate(string v){Config.DockPos=v;},Edges);
 Choices(positioning,Config.Align,delegate(string v){Config.Align=v;},"Início","Centro","Fim");
 Numeric(positioning,"Margem da borda",Config.Inset,0,40,1,delegate(int v){Config.Inset=v;}," px");
 StackPanel dimensions=Group("Dimensões","");
 Numeric(dimensions,"Ícones",Config.Size,20,40,2,delegate(int v){Config.Size=v;}," px");
 Numeric(dimensions,"Espaçamento",Config.Gap,0,16,1,delegate(int v){Config.Gap=v;}," px");
 Numeric(dimensions,"Altura mínima",Config.Height,40,78,2,delegate(int v){Config.Height=v;}," px");
 Numeric(dimensions,"Cantos",Config.Curve,0,38,2,delegate(int v){Config.Curve=v;}," px");
 if(Config.Model!=Models[5])Toggle(dimensions,"Ocupar toda a extensão",Config.Wide,delegate(bool v){Config.Wide=v;});
 StackPanel material=Group("Material","");
 // The slider edits FrostOpacity (8–80) for Models[6] and DockOpacity (60–100) for every other
 // model.
 if(Config.Model==Models[6])
  Numeric(material,"Opacidade do vidro",Config.FrostOpacity,8,80,2,delegate(int v){Config.FrostOpacity=v;},"%");
 else Numeric(material,"Opacidade",Config.DockOpacity,60,100,2,delegate(int v){Config.DockOpacity=v;},"%");
 Add(material,Item("\uE790","Cor e material do sistema",()=>Navigate("Aparência"),false));return;
 }

 // Any dockPage value other than the three above falls through to the options content.
 StackPanel imports=Group("Aplicativos fixados","Importa atalhos locais do Windows sem substituir os seus.");
 Add(imports,Item("\uE8B5","Importar fixados do Windows",delegate{ImportPinned(true);},false));

 StackPanel rows=Group("Comportamento","");
 // "Always on top" is offered only when the bar is neither replacing the system bar nor
 // auto-hiding.
 if(!replacing&&!Config.Hide)Toggle(rows,"Sempre no topo",Config.Top,delegate(bool v){Config.Top=v;});
 Toggle(rows,"Ocultar automaticamente",Config.Hide,delegate(bool v){Config.Hide=v;});
 Toggle(rows,"Ocultar barra e widgets em tela cheia",Config.Quiet,delegate(bool v){Config.Quiet=v;});
 Toggle(rows,"Prévia das janelas ao passar o mouse",Config.Previews,delegate(bool v){Config.Previews=v;});
 Toggle(rows,"Animações na barra",Config.BarMotion,delegate(bool v){Config.BarMotion=v;});
 if(Config.BarMotion)Choices(rows,Config.DockEffect,delegate(string v){Config.DockEffect=v;},"Gota","Elevar","Ampliar");
 Toggle(rows,"Indicadores de janelas abertas",Config.Indicators,delegate(bool v){Config.Indicators=v;});
 if(Config.Model!=Models[1])Toggle(rows,"Relógio",Config.DockClock,delegate(bool v){Config.DockClock=v;});
 Toggle(rows,"Central de notificações",Config.Notifications,delegate(bool v){Config.Notifications=v;});
 Toggle(rows,"Exibir em todos os monitores",Config.Mirror,delegate(bool v){Config.Mirror=v;});
 // The choice appears only for more than one screen without mirroring. Substring(8) skips "Monitor
 // ", so "Monitor 2" becomes index 1.
 if(!Config.Mirror&&Forms.Screen.AllScreens.Length>1)Choices(rows,"Monitor "+(Config.Screen+1),delegate(string v){Config.Screen=int.Parse(v.Substring(8))-1;},Forms.Screen.AllScreens.Select(delegate(Forms.Screen x,int i){return "Monitor "+(i+1);}).ToArray());
 if(Config.Model==Models[4]){StackPanel games=Group("Gaming Pro","FPS usa PresentMon na janela em tela cheia. Sem dados, exibe um traço.");Toggle(games,"CPU, GPU e RAM",Config.ProStats,delegate(bool v){Config.ProStats=v;});Toggle(games,"FPS em tela cheia",Config.Fps,delegate(bool v){Config.Fps=v;});}

 StackPanel pinned=Group("Aplicativos fixados","Arraste os ícones na própria barra para mudar a ordem.");
 Add(pinned,Item("\uE710","Adicionar aplicativo",AddPin,false));
 // Each pin gets its own `stored` variable, so every unpin delegate acts on its own entry.
 foreach(string item in Config.Pins){Entry stored=GetEntry(item);Add(pinned,Item("\uE77A","Desafixar  ·  "+ShortTitle(stored.Name),delegate{Pin(stored);},false));}
}
}
