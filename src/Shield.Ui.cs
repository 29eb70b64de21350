/*
 * The WPF helper layer that every window, panel, menu and dock tile is built through. Frame makes
 * the app's borderless window, Surface gives it the themed card and scale, PlaceWindow and Present
 * put it on screen. Palette picks the theme's brushes from Config.Theme and Config.Accent, Styles
 * makes the flat button template that Btn and the helpers above it share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

partial class Shield
{
    // bg, fg, muted, panel, line, red, tint and onRed of each theme; unknown names use the first.
    static readonly Dictionary<string, string> palettes = new Dictionary<string, string> {
        { "Forjados Red", "#111111 #EEF0F5 #A4AAB6 #1D1D1D #31363E #FF003C #411021 #FFF7F8" },
        { "Midnight Blue", "#08192B #EAF1FB #9DB0C8 #0F2540 #1F3A5C #438BFF #12305A #F5F9FF" },
        { "Monochrome", "#0E0E0F #F0F0F0 #A8A8AC #1C1C1E #333336 #D9D9DB #2E2E31 #111111" },
        { "Claro", "#F3F4F7 #15171C #5D6370 #FFFFFF #D5D8DF #E0002F #FBDDE4 #FFF7F8" }
    };

    bool Animated { get { return Config.Motion && Config.Profile != "Gaming"; } }
    Brush Foreground { get { return fg; } }
    Brush Background { get { return bg; } }

    /// <summary>
    /// Sets light and the brushes from the theme, "Automático" following the Windows app theme,
    /// and a stored accent replacing the theme's red. Returns the digest of the chosen colours.
    /// </summary>
    string Palette()
    {
        light = Config.Theme == "Claro" || Config.Theme == "Automático" && (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 0) as int? ?? 0) == 1;
        string[] c = palettes[light ? "Claro" : palettes.ContainsKey(Config.Theme) ? Config.Theme : themes[0]].Split(' ');
        if (Config.Accent != "") { c[5] = Config.Accent; }
        Brush[] b = c.Select(BrushFromHex).ToArray();
        bg = b[0]; fg = b[1]; muted = b[2]; panel = b[3]; line = b[4]; red = b[5]; tint = Config.Accent != "" ? Alpha(red, .25) : b[6]; onRed = b[7];
        using (SHA256 sha = SHA256.Create()) return "#" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join(" ", c)))).Replace("-", "");
    }

    /// <summary>The flat button template: a border whose corner radius is the button's Tag.</summary>
    void Styles()
    {
        button = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Name='face' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='{Binding Tag, RelativeSource={RelativeSource TemplatedParent}}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='face' Property='Opacity' Value='0.82'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='face' Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
    }

    /// <summary>
    /// activate lets the window take focus when shown, taskbar lists it there, and blur asks
    /// Windows 11 for the acrylic backdrop.
    /// </summary>
    Window Frame(string title, bool activate, bool taskbar, bool blur)
    {
        Window w = new Window { Title = title, Icon = logo, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, ShowActivated = activate, ShowInTaskbar = taskbar, WindowStartupLocation = WindowStartupLocation.Manual, FlowDirection = Language.Direction() };
        if (!taskbar) Auxiliary(w);
        if (blur) w.SourceInitialized += delegate { if (build >= 22000) { int backdrop = 3; DwmSetWindowAttribute(new WindowInteropHelper(w).Handle, 38, ref backdrop, 4); } };
        return w;
    }

    /// <summary>A negative radius takes Config.Radius; the content is scaled by scale.</summary>
    void Surface(Window w, FrameworkElement root, double radius, double scale)
    {
        root.LayoutTransform = new ScaleTransform(scale, scale);
        w.Content = new Border { Background = Config.Opacity < 100 ? Alpha(bg, Config.Opacity / 100.0) : bg, BorderBrush = line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius < 0 ? Config.Radius : radius), Child = root };
    }

    /// <summary>Centres the window (its own Width and Height where set) across the area, with y the vertical fraction of the free space.</summary>
    static void PlaceWindow(Window w, Rect area, double y)
    {
        FrameworkElement c = (FrameworkElement)w.Content;
        c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        w.Left = area.Left + (area.Width - (double.IsNaN(w.Width) ? c.DesiredSize.Width : w.Width)) / 2;
        w.Top = area.Top + (area.Height - (double.IsNaN(w.Height) ? c.DesiredSize.Height : w.Height)) * y;
    }

    void Present(Window w) { w.Show(); w.Activate(); Fade(w, 0, 1); }

    /// <summary>The work area in DIPs of screen n, or of the screen under the cursor when n is negative.</summary>
    Rect Area(int n = -1)
    {
        System.Drawing.Rectangle r = (n < 0 ? Forms.Screen.FromPoint(Forms.Control.MousePosition) : Forms.Screen.AllScreens[n]).WorkingArea;
        return new Rect(r.X / dpi, r.Y / dpi, r.Width / dpi, r.Height / dpi);
    }

    void Fade(UIElement e, double from, double to, Action done = null)
    {
        if (!Animated) { e.BeginAnimation(UIElement.OpacityProperty, null); e.Opacity = to; if (done != null) done(); return; }
        DoubleAnimation a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(Config.Speed));
        if (done != null) a.Completed += delegate { done(); };
        e.BeginAnimation(UIElement.OpacityProperty, a);
    }

    /// <summary>A timer that ticks on the UI thread every ms milliseconds once started.</summary>
    static DispatcherTimer Timer(int ms, Action tick)
    {
        DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += delegate { tick(); };
        return t;
    }

    static void Later(int ms, Action run) { DispatcherTimer t = null; t = Timer(ms, () => { t.Stop(); run(); }); t.Start(); }

    static void Dismiss(ref Window w) { Window old = w; w = null; if (old != null) old.Close(); }

    static void Add(Panel p, params UIElement[] items) { foreach (UIElement e in items) p.Children.Add(e); }

    static void Docked(DockPanel p, UIElement e, Dock side) { DockPanel.SetDock(e, side); p.Children.Add(e); }

    static Thickness SymmetricThickness(double x, double y) { return new Thickness(x, y, x, y); }

    static StackPanel Row() { return new StackPanel { Orientation = Orientation.Horizontal }; }

    /// <summary>A muted message line after its icon; click, when given, runs on a press.</summary>
    StackPanel Row(string text, UIElement icon, Action click)
    {
        StackPanel r = Row(); r.Margin = SymmetricThickness(8, 10);
        Add(r, icon, CreateText("  " + text, 12, false, muted));
        if (click != null) r.MouseLeftButtonUp += delegate { click(); };
        return r;
    }

    /// <summary>Paints the selected result's picture into image at the hover size Config.Resize.</summary>
    void PaintImage()
    {
        Entry x = results.SelectedItem as Entry; ImageSource source = null;
        if (x != null && x.Image != null) icons.TryGetValue(x.Image, out source);
        image.Source = source; image.Width = image.Height = 24 + 8 * Config.Resize;
    }

    static ScrollViewer Scroll(UIElement content) { return new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; }

    static Brush BrushFromHex(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }

    static Brush Alpha(Brush b, double a) { Color c = ((SolidColorBrush)b).Color; return new SolidColorBrush(Color.FromArgb((byte)(a * 255), c.R, c.G, c.B)); }

    static Border Box(UIElement child, Brush back, double radius, Brush border, double padding = 0)
    {
        return new Border { Child = child, Background = back, CornerRadius = new CornerRadius(radius), BorderBrush = border, BorderThickness = new Thickness(border == null ? 0 : 1), Padding = new Thickness(padding) };
    }

    TextBlock CreateText(string text, double size, bool bold = false, Brush brush = null)
    {
        return new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = brush ?? fg, VerticalAlignment = VerticalAlignment.Center };
    }

    TextBlock CreateIcon(string glyph, double size, Brush brush = null) { TextBlock t = CreateText(glyph, size, false, brush); t.FontFamily = new FontFamily("Segoe MDL2 Assets"); return t; }

    Image Logo(double size) { return new Image { Source = logo, Width = size, Height = size }; }

    Border Rule(bool vertical = false) { return new Border { Background = line, Width = vertical ? 1 : double.NaN, Height = vertical ? double.NaN : 1, Margin = vertical ? SymmetricThickness(6, 4) : SymmetricThickness(0, 6) }; }

    /// <summary>Every clickable surface: the content on a rounded face, padded by x and y.</summary>
    Button Btn(UIElement content, Action click, Brush back, Brush border, double radius, double x = 0, double y = 0)
    {
        Button b = new Button { Template = button, Content = content, Background = back ?? Brushes.Transparent, BorderBrush = border, BorderThickness = new Thickness(border == null ? 0 : 1), Padding = SymmetricThickness(x, y), Tag = new CornerRadius(radius), Foreground = fg, Cursor = Cursors.Hand, Focusable = false };
        b.Click += delegate { click(); };
        return b;
    }

    Button Tool(string glyph, string tip, Action click, double size = 13, Brush brush = null)
    {
        Button b = Btn(CreateIcon(glyph, size, brush), click, null, null, 8, 7, 5);
        b.ToolTip = tip; AutomationProperties.SetName(b, tip);
        return b;
    }

    Button Pill(string text, Action click, bool primary = false) { return Btn(CreateText(text, 12, true, primary ? onRed : fg), click, primary ? red : panel, primary ? null : line, 16, 14, 7); }

    /// <summary>A menu or navigation line; active marks the current choice.</summary>
    Button Item(string glyph, string text, Action click, bool active = false)
    {
        DockPanel row = new DockPanel();
        TextBlock icon = CreateIcon(glyph, 14, active ? red : fg); icon.Margin = new Thickness(0, 0, 11, 0);
        Docked(row, icon, Dock.Left); Add(row, CreateText(text, 12.5, active));
        Button b = Btn(row, click, active ? tint : null, null, 9, 10, 7);
        b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return b;
    }

    /// <summary>A popup under anchor, filled by fill; any click on one of its buttons closes it.</summary>
    void PopupMenu(FrameworkElement anchor, string title, Action<StackPanel> fill)
    {
        StackPanel p = new StackPanel { MinWidth = 220 };
        if (title != "") Add(p, CreateText("   " + title, 11, true, muted));
        fill(p);
        Popup popup = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = Box(p, panel, 12, line, 6) };
        p.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)delegate { popup.IsOpen = false; });
        popup.Closed += delegate { menuOpen = false; };
        menuOpen = true; popup.IsOpen = true;
    }

    TextBox Field(string text)
    {
        return new TextBox { Text = text, Background = Brushes.Transparent, Foreground = fg, CaretBrush = fg, BorderThickness = new Thickness(0), FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
    }

    /// <summary>A Field that shows hint while it is empty.</summary>
    TextBox Input(string hint, string text)
    {
        TextBox f = Field(text); f.Padding = SymmetricThickness(8, 6);
        VisualBrush empty = new VisualBrush(CreateText(" " + hint, 13, false, muted)) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left };
        Action show = () => f.Background = f.Text.Length == 0 ? empty : panel;
        f.TextChanged += delegate { show(); }; show();
        return f;
    }

    /// <summary>A page header with a back button before the title.</summary>
    DockPanel Crumb(string title, string back, Action go)
    {
        DockPanel d = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        Docked(d, Tool("\uE72B", back, go, 14), Dock.Left); Add(d, CreateText(title, 15, true));
        return d;
    }
}

static class Language
{
    public static FlowDirection Direction() { return CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; }
}
