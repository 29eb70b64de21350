/*
 * Runs an async self-test of the widget overlay inside Shield. It checks the desktop class filter,
 * then flips the shared paused, Config.Quiet and testDesktop flags to simulate a paused game and a
 * change of focus. It then goes through each widget mode, resizes and locks the clock widget, and
 * tests placement on a monitor at negative X. Each step records its result through Check, and
 * screenshots and process samples are taken unless isolated is set. Steps run in order because
 * each relies on the flags and Config values the one before it leaves behind.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
internal partial class Shield : Application
{
private async Task CheckDesktop(){
Check(DesktopClass("WorkerW") && DesktopClass("Progman") && !DesktopClass("Chrome_WidgetWin_1"),"Desktop surface filter");
// Both flags are set only for the CanShow checks and are cleared right after, so the later
// visibility checks see a running state.
paused=Config.Quiet=true;
Check(CanShow(true) && !CanShow(false), "Desktop not mistaken for paused game");
paused=Config.Quiet=false;
page="Widgets";
Paint(true);
// The delay lets the window render before Shot captures it.
await Task.Delay(230);
Shot(main,"Widgets");
Check((Config.WidgetMode==DesktopMode) && widgets.Values.All(w=>w.IsVisible),"Desktop default + 7 visible windows");main.Hide();
if(!isolated){
  await SampleProcess("Widgets visíveis, 7 janelas",25);
}
// Clearing testDesktop simulates another app in the foreground. RefreshVisibility and Sampling
// must run before the check, or the widgets and timers would still be active.
testDesktop=false;RefreshVisibility();Sampling();
Check(widgets.Values.All(w=>!w.IsVisible) && !samples.IsEnabled && !widgetTimer.IsEnabled,"External foreground simulation hides widgets and stops sampling");
if(!isolated){
  await SampleProcess("Widgets ocultos, outro app simulado",25);
}
Check(widgets.Values.All(w=>!w.IsVisible),"No reappearance while another app has focus");
testDesktop=true;RefreshVisibility();
Check((!Config.Edit && widgets.Values.All(w=>w.IsVisible)),"Return to desktop without editing");
Config.WidgetMode=AlwaysMode;Widgets();Check(widgets.Values.All(w=>w.IsVisible),"Always above visibility");
Config.WidgetMode=NormalMode;Widgets();Check(widgets.Values.All(w=>w.IsVisible && !w.Topmost),"Normal visibility");
Config.WidgetMode=DesktopMode;testDesktop=true;Config.Edit=true;
Widgets();
Window clock=widgets["Relógio"];
Place place=new Place(){Name="Relógio",X=57,Y=42};
// A step of 1 takes the scale from 1.0 to 1.1. The locked call must leave 1.1 unchanged, and the
// unlocked call returns it to 1.0. Single throws unless exactly one position is stored.
ResizeWidget(clock,place,1);Check(Settings.Read().Positions.Single().Scale==1.1,"Scale persisted");
place.Locked=true;ResizeWidget(clock,place,-1);Check(place.Scale==1.1,"Locked size");
place.Locked=false;ResizeWidget(clock,place,-1);Check(place.Scale==1.0,"Decrease size");
// This area is a 1920x1080 monitor with X from -1920 to 0. For a 300x160 widget, the far corner is
// (0-300, 1080-160) = (-300, 920). Every point lies inside, so Confine must return it unchanged.
Rect area=new Rect(-1920,0,1920,1080);
foreach(var p in new Point[]{new Point(-1920,0),new Point(-300,0),new Point(-1920,920),new Point(-300,920)})
Check(Confine(area,new Size(300,160),p.X,p.Y)==p,"Corner on negative-coordinate monitor "+p);
Widgets();
await Task.Delay(300);
Shot(widgets["Relógio"],"Editar");Check(widgets.Count==7 && widgetTimer.IsEnabled,"Return to desktop + sampling");
}
}
