/*
 * The program's saved state. Config (one Settings) is read at start by Read and written whole by
 * Save, as one XML file under Root; Read gives the defaults below while no file exists. Root is the
 * settings folder, which test runs point at a fresh folder, and Log appends to a log file there.
 * Usage is one launch record and Place one widget's saved position. No WPF type is used here, so
 * the tests can load these classes without WPF.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;

public class Settings
{
    public static string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Jalmevio Storm","Shield");
    static string Store=>Path.Combine(Root,"settings.xml");
    static readonly object logLock=new object();
    // Lists that Verify indexes: the bar modes, the dock hover effects and the widget modes.
    public static readonly string[] Modes={"Complementar","Substituição","Original"};
    public static readonly string[] Effects={"Gota","Elevar","Ampliar"};
    public static readonly string[] Widgets={"Área de trabalho","Normal","Sempre acima"};

    public string Theme="Automático",Accent="",Profile="Padrão",Hot="Alt + Espaço",SearchPos="Centro",Folder="",City="";
    public int Opacity=100,Radius=20,Zoom=100,Speed=200,Glass,Resize=3;
    public bool Motion=true,Minimized,WinSearch=true,NoHistory,Quiet,WindowsPinsImported;
    // Gaming Bar. An empty Mode means none was ever chosen; X and Y of -1 mean no stored position.
    public string Mode="",Model="Forjados Signature",DockPos="Base",Align="Centro",DockEffect="Gota";
    public bool Bar,Approved,Hide,Top=true,Mirror,Wide,Previews,Notifications,DockClock=true,Indicators,BarMotion=true,ProStats,Fps,GpuTemperature;
    public int Screen,Size=24,DockScale=78,DockOpacity=90,FrostOpacity=24,Curve=18,Gap=4,Height=56,Inset=8,Presence=100;
    public double X=-1,Y=-1;
    // Widgets.
    public string WidgetMode="Área de trabalho";
    public bool Clock=true,Battery=true,Stats,Music,Network,Meter,Quick,PauseWidgets,Edit,AllWidgets;
    public int WidgetOpacity=100,AreaOpacity=100;
    public List<string> Pins=new List<string>(),Favorites=new List<string>(),History=new List<string>();
    public List<Usage> Used=new List<Usage>();
    public List<Place> Positions=new List<Place>();

    public static Settings Read()
    {
        if(!File.Exists(Store)) return new Settings();
        using(var s=File.OpenRead(Store)) return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(s);
    }

    public void Save()
    {
        Directory.CreateDirectory(Root);
        using(var s=File.Create(Store)) new XmlSerializer(typeof(Settings)).Serialize(s,this);
    }

    public static void Log(string text)
    {
        lock(logLock)
        {
            Directory.CreateDirectory(Root);
            File.AppendAllText(Path.Combine(Root,"shield.log"),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"  "+text+Environment.NewLine);
        }
    }

    /// <summary>
    /// True when the accent's strongest channel is at least half bright, as for "#244BFF"; the
    /// glass dock then draws a dark texture over it.
    /// </summary>
    public static bool BrightTexture(string accent)
    {
        int c=Convert.ToInt32(accent.TrimStart('#'),16);
        return Math.Max(c>>16&255,Math.Max(c>>8&255,c&255))>=128;
    }
}

/// <summary>One launch record: how often a path was opened and when last (UTC ticks).</summary>
public class Usage { public string Path; public int Count; public long Last; }

/// <summary>A widget's saved position and scale; Name is the widget's title.</summary>
public class Place { public string Name; public double X,Y,Scale=1; public bool Locked; }

/// <summary>The two themes that VerifyThemes cycles through, given to Config.Theme by name.</summary>
public sealed class Theme
{
    public static readonly Theme Dark=new Theme("Forjados Red"),Light=new Theme("Claro");
    readonly string name;
    Theme(string name){this.name=name;}
    public static implicit operator string(Theme t)=>t.name;
    public override string ToString()=>name;
}
