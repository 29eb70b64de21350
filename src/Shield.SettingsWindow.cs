/*
 * Builds and rebuilds the settings window of the Shield application and holds a few window and
 * taskbar helpers. Paint throws away the whole visual tree and assembles the header, the page
 * list, the footer actions and a scrollable body. PanelContent then fills that body with cards
 * from Group, and with rows from Toggle, Choices and Numeric. These controls never update
 * themselves. A click writes to Config and calls Apply, so each control shows the value captured
 * at the last paint. Auxiliary, ScreenFilled and MergePinned work on native windows and on the
 * user's taskbar pins, which are copied into Config.Pins up to a limit of 12.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Shapes = System.Windows.Shapes;

internal partial class Shield : Application
{
    /// <summary>
    /// Closes the search first. A minimized window is restored to Normal. A hidden window is
    /// repainted, placed and presented, while a visible one is only activated, so its current page
    /// and scroll position stay as they are.
    /// </summary>
    private void OpenMain()
    {
        CloseSearch();
        if (main.WindowState == WindowState.Minimized)
        {
            main.WindowState = WindowState.Normal;
        }
        if (!main.IsVisible)
        {
            // Painting before placement means the window is built from the current Config and from
            // the current value of large before PlaceWindow and Present run.
            Paint(false);
            PlaceWindow(main, Area(-1), 0.5);
            Present(main);
            return;
        }
        main.Activate();
    }

    private void HidePanel()
    {
        // The window is hidden only in the completion callback, after its opacity has faded from
        // its current value to 0.
        Fade(main, main.Opacity, 0, () => main.Hide());
    }

    private void Maximize()
    {
        // Paint reads large when it sizes the root, so flipping it and repainting switches between
        // the fixed 734×556 layout and the full-area layout.
        large = !large;
        Paint(false);
        PlaceWindow(main, Area(-1), 0.5);
    }

    /// <summary>
    /// Returns the inner StackPanel so callers can add rows under the title. The card itself is
    /// appended to the shared body field, so this only works while Paint is building a page, after
    /// body has been replaced.
    /// </summary>
    private StackPanel Group(string name, string desc = "")
    {
        var content = new StackPanel();
        TextBlock title = CreateText(name, 14, true, null);
        title.Margin = new Thickness(2, 0, 0, 4);
        Add(content, new UIElement[] { title });
        // desc defaults to an empty string, and in that case no description line is added.
        if (desc != "")
        {
            TextBlock description = CreateText(desc, 12, false, muted);
            description.TextWrapping = TextWrapping.Wrap;
            description.Margin = new Thickness(2, 1, 0, 7);
            Add(content, new UIElement[] { description });
        }
        Border card = Box(content, panel, 13, null, 11);
        card.Margin = new Thickness(0, 0, 0, 7);
        Add(body, new UIElement[] { card });
        return content;
    }

    /// <summary>
    /// The switch is drawn from val alone. A click passes !val to set and calls Apply, so the new
    /// position appears only after a repaint. lastToggle links the old and new trees: the row whose
    /// label matches animates its knob from the opposite side to the side it now rests on.
    /// </summary>
    private void Toggle(Panel p, string label, bool val, Action<bool> set)
    {
        var row = new DockPanel { Margin = SymmetricThickness(2, 4) };
        var track = new Grid { Width = 36, Height = 20 };
        var knob = new Shapes.Ellipse
        {
            Width = 14,
            Height = 14,
            Fill = Brushes.White,
            Margin = new Thickness(val ? 19 : 3, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Add(track, new UIElement[] { knob });
        Button button = Btn(track, () =>
        {
            set(!val);
            Apply();
        }, val ? red : BrushFromHex("#737379"), null, 12, 0, 0);
        // Example: val has just become true, so the knob rests at margin 19 and the animation runs
        // from 3 to 19 over Config.Speed ms. lastToggle is cleared afterwards, so only the first
        // matching row animates, and only on this one repaint.
        if (Animated && lastToggle == label)
        {
            knob.BeginAnimation(FrameworkElement.MarginProperty,
                new ThicknessAnimation(new Thickness(val ? 3 : 19, 0, 0, 0), knob.Margin, TimeSpan.FromMilliseconds(Config.Speed)));
            lastToggle = "";
        }
        // The label is recorded on mouse press, so it is already stored when the repaint that
        // follows the click runs.
        button.PreviewMouseLeftButtonDown += (s, e) => lastToggle = label;
        Docked(row, button, Dock.Right);
        Add(row, new UIElement[] { CreateText(label, 13, false, null) });
        Add(p, new UIElement[] { row });
    }

    /// <summary>
    /// One pill is made per item, and a pill is highlighted only when its item equals now exactly.
    /// If now matches no item, no pill is highlighted.
    /// </summary>
    private void Choices(Panel p, string now, Action<string> set, params string[] items)
    {
        var wrap = new WrapPanel();
        foreach (string item in items)
        {
            // Each pill's callback holds its own copy of the item string.
            string choice = item;
            Add(wrap, new UIElement[]
            {
                Pill(choice, () =>
                {
                    set(choice);
                    Apply();
                }, now == item)
            });
        }
        Add(p, new UIElement[] { wrap });
    }

    /// <summary>
    /// value is captured when the page is painted. Each button writes value ± step, clamped to
    /// [min, max], then calls Apply. Example with Speed (80–360, step 40): from 340 the increase
    /// gives Math.Min(360, 380) = 360. At 360 the increase button is left out entirely.
    /// </summary>
    private void Numeric(Panel p, string name, int value, int min, int max, int step, Action<int> set, string unit = "")
    {
        var row = new DockPanel { Margin = SymmetricThickness(1, 2) };
        StackPanel controls = Row();
        // The decrease button is shown only above min, and the increase button only below max.
        if (value > min)
        {
            Add(controls, new UIElement[]
            {
                Tool("\uE738", "Diminuir", () =>
                {
                    set(Math.Max(min, value - step));
                    Apply();
                }, 12, null)
            });
        }
        TextBlock display = CreateText(value + unit, 12, true, null);
        display.Width = 54;
        display.TextAlignment = TextAlignment.Center;
        Add(controls, new UIElement[] { display });
        if (value < max)
        {
            Add(controls, new UIElement[]
            {
                Tool("\uE710", "Aumentar", () =>
                {
                    set(Math.Min(max, value + step));
                    Apply();
                }, 12, null)
            });
        }
        Docked(row, controls, Dock.Right);
        Add(row, new UIElement[] { CreateText(name, 13, false, null) });
        Add(p, new UIElement[] { row });
    }

    /// <summary>
    /// Draws one tile per entry in themes, inside a five-column grid.
    /// </summary>
    private void ThemePanel()
    {
        StackPanel group = Group("Tema do sistema", "Escolha o visual do Shield.");
        var grid = new UniformGrid { Columns = 5 };
        string[] highlights = { "#FE1324", "#438BFF", "#D9D9DB", "#F0F0F0", "#757575" };
        // highlights is indexed with the same i as themes, so themes must not have more entries
        // than highlights.
        for (int i = 0; i < themes.Length; i++)
        {
            string name = themes[i];
            var tile = new StackPanel();
            string highlight = highlights[i];
            var preview = new Grid { Height = 40, ClipToBounds = true };
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0.9)
            };
            // Every preview has five gradient stops. Stop 0.51 always takes the theme's highlight
            // colour and stop 0.42 is fixed. For "Automático" only stop 0.95 differs from the
            // others, while "Claro" and "Midnight Blue" recolour every remaining stop.
            foreach (double offset in new double[] { 0, 0.42, 0.51, 0.56, 0.95 })
            {
                string hex = offset == 0.51 ? highlight
                    : offset == 0.42 ? "#414144"
                    : offset == 0.95 && name == "Automático" ? "#F0F1F4"
                    : name == "Claro" ? "#C5C7D0"
                    : name == "Midnight Blue" ? "#08192B"
                    : "#08080A";
                gradient.GradientStops.Add(new GradientStop(((SolidColorBrush)BrushFromHex(hex)).Color, offset));
            }
            Add(preview, new UIElement[] { Box(null, gradient, 8, null, 0) });
            // The check badge and the tinted button both mark the tile whose name equals
            // Config.Theme.
            if (Config.Theme == name)
            {
                Border check = Box(CreateIcon("\uE73E", 14, onRed), red, 12, null, 3);
                check.HorizontalAlignment = HorizontalAlignment.Right;
                check.VerticalAlignment = VerticalAlignment.Bottom;
                check.Margin = SymmetricThickness(4, 3);
                Add(preview, new UIElement[] { check });
            }
            TextBlock caption = CreateText(name, 10.8, true, null);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.Margin = SymmetricThickness(0, 4);
            Add(tile, new UIElement[] { preview, caption });
            Button button = Btn(tile, () =>
            {
                // Choosing a theme also resets Config.Accent before Apply.
                Config.Theme = name;
                Config.Accent = "";
                Apply();
            }, Config.Theme == name ? tint : null, Config.Theme == name ? red : null, 10, 3, 3);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Margin = SymmetricThickness(2, 0);
            Add(grid, new UIElement[] { button });
        }
        Add(group, new UIElement[] { grid });
    }

    private void StartupOptions(Panel p)
    {
        // The startup switch reflects whether the file at StartupPath exists, not a Config field.
        // StartupLink receives the new state.
        Toggle(p, "Iniciar com o Windows", File.Exists(StartupPath), StartupLink);
        Toggle(p, "Iniciar minimizado no login", Config.Minimized, v => Config.Minimized = v);
    }

    private void WinOption(Panel p)
    {
        // Turning the option on also calls StopWin before the repaint.
        Toggle(p, "Abrir Shield Search com a tecla Windows", Config.WinSearch, v =>
        {
            Config.WinSearch = v;
            if (v)
            {
                StopWin();
            }
        });
        // The notice shows only when the option is on while WinActive is false outside test mode,
        // and it names the effective hotkey.
        if (Config.WinSearch && !WinActive && !test)
        {
            Add(p, new UIElement[] { CreateText("Indisponível nesta sessão. Use " + effective + ".", 11, false, muted) });
        }
    }

    private void SearchPage()
    {
        WinOption(Group("Tecla Windows", "Toque e solte para alternar a busca. Combinações como Win + E continuam no Windows. Desative para recuperar o menu Iniciar."));

        StackPanel group = Group("Atalho global", "Clique em Alterar e pressione Alt ou Ctrl com uma letra, número ou Espaço. Esc cancela.");
        // capture is declared first so that its own click lambda can refer to it.
        Button capture = null;
        capture = Pill("Alterar   ·   " + effective, () =>
        {
            // The pill becomes focusable only when clicked, so it receives key presses only while
            // it is waiting for a shortcut.
            capture.Focusable = true;
            capture.Focus();
            capture.Content = CreateText("Pressione o atalho…", 12, true, null);
        }, false);
        capture.PreviewKeyDown += (s, e) =>
        {
            // Every key is marked handled, so nothing typed during capture reaches other controls.
            e.Handled = true;
            // WPF reports Key.System while Alt is held, and the real key is in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape)
            {
                // Escape repaints the page, which rebuilds the pill with its normal label.
                Paint(false);
                return;
            }
            ModifierKeys modifiers = Keyboard.Modifiers;
            // A combination is rejected if it uses the Windows key or has neither Alt nor Ctrl,
            // and capture keeps waiting.
            if ((modifiers & ModifierKeys.Windows) != 0 || (modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) == 0)
            {
                return;
            }
            // Letters use their enum name. Digits drop the leading D, so Key.D7 gives "7". Any
            // other key yields null and is ignored.
            string keyName = key == Key.Space ? "Espaço"
                : key >= Key.A && key <= Key.Z ? key.ToString()
                : key >= Key.D0 && key <= Key.D9 ? key.ToString().Substring(1)
                : null;
            if (keyName == null)
            {
                return;
            }
            // Modifiers are always written in the order Ctrl, Alt, Shift. Example: Ctrl+Shift+K
            // becomes "Ctrl + Shift + K".
            string hotkey = ((modifiers & ModifierKeys.Control) != 0 ? "Ctrl + " : "")
                + ((modifiers & ModifierKeys.Alt) != 0 ? "Alt + " : "")
                + ((modifiers & ModifierKeys.Shift) != 0 ? "Shift + " : "")
                + keyName;
            // Config.Hot changes only when Register succeeds. Otherwise a notice is shown and the
            // pill keeps waiting.
            if (Register(hotkey))
            {
                Config.Hot = hotkey;
                Apply();
                return;
            }
            Notice("Atalho ocupado. Escolha outra combinação.");
        };
        StackPanel buttons = Row();
        Add(buttons, new UIElement[] { capture, Pill("Pesquisar", Search, true) });
        Add(group, new UIElement[] { buttons });

        Choices(Group("Posição da pesquisa", ""), Config.SearchPos, v => Config.SearchPos = v, "Topo", "Centro", "Base");

        // When a folder is set, its path replaces the default description.
        group = Group("Índice local", Config.Folder == "" ? "Programas, área de trabalho, documentos e imagens." : Config.Folder);
        // status is kept in a field, and its text comes from state at paint time.
        status = CreateText(state, 12, true, null);
        Add(group, new UIElement[] { status });
        buttons = Row();
        Add(buttons, new UIElement[]
        {
            Pill("Atualizar", Reindex, false),
            Pill("Escolher pasta", () =>
            {
                // The Windows Forms dialog is disposed by the using block. On OK the folder is
                // saved at once, the page is repainted, and indexing runs again.
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Config.Folder = dialog.SelectedPath;
                        Config.Save();
                        Paint(false);
                        Reindex();
                    }
                }
            }, false)
        });
        // Remove is offered only when a folder is set. It clears the folder, saves, repaints and
        // reindexes.
        if (Config.Folder != "")
        {
            Add(buttons, new UIElement[]
            {
                Pill("Remover", () =>
                {
                    Config.Folder = "";
                    Config.Save();
                    Paint(false);
                    Reindex();
                }, false)
            });
        }
        Add(group, new UIElement[] { buttons });

        group = Group("Privacidade", "O histórico considera apenas itens abertos pelo Shield.");
        // The switch shows the inverse of NoHistory and stores the inverse of the new value.
        Toggle(group, "Registrar buscas e uso", !Config.NoHistory, v => Config.NoHistory = !v);
        // The clear button appears only when History or Used has entries. It also empties cache
        // and saves immediately.
        if (Config.History.Count + Config.Used.Count > 0)
        {
            Add(group, new UIElement[]
            {
                Pill("Limpar histórico e frequência", () =>
                {
                    Config.Used.Clear();
                    Config.History.Clear();
                    cache.Clear();
                    Config.Save();
                    Paint(false);
                }, false)
            });
        }
    }

    /// <summary>
    /// Chooses the page by the exact string in page, so case labels must match the entries of
    /// pages. An unknown page leaves body empty.
    /// </summary>
    private void PanelContent()
    {
        StackPanel group;
        switch (page)
        {
            case "Geral":
                ThemePanel();
                Choices(Group("Modo de desempenho", "Ajuste a frequência de atualização e os efeitos do Shield."), Config.Profile, v => Config.Profile = v, profiles);
                group = Group("Preferências", "");
                StartupOptions(group);
                Add(group, new UIElement[]
                {
                    Item("\uE7FC", "Gaming Bar   ·   " + Config.Mode, () =>
                    {
                        // This entry sets dockPage to "Integração" before navigating, whereas the
                        // sidebar sets "Modelos".
                        dockPage = "Integração";
                        Navigate("Gaming Bar");
                    }, false)
                });
                return;

            case "Shield Search":
                SearchPage();
                return;

            case "Inicialização":
                StartupOptions(Group("Sessão do Windows", "A abertura manual sempre inicia a pesquisa. No login, você pode carregar apenas os módulos em segundo plano."));
                return;

            case "Aparência":
                ThemePanel();
                group = Group("Cor de destaque", "");
                StackPanel accents = Row();
                foreach (string accent in new[] { "#FF101F", "#C92056", "#754AD5", "#2370EC", "#0B9073", "#A4A4A9" })
                {
                    string color = accent;
                    // A swatch shows the check glyph only when Config.Accent equals its colour
                    // string exactly.
                    Button swatch = Btn(CreateIcon(Config.Accent == color ? "\uE73E" : "", 12, Brushes.White), () =>
                    {
                        Config.Accent = color;
                        Apply();
                    }, BrushFromHex(color), null, 16, 9, 9);
                    swatch.Margin = SymmetricThickness(4, 0);
                    swatch.ToolTip = color;
                    Add(accents, new UIElement[] { swatch });
                }
                Add(group, new UIElement[] { accents });

                group = Group("Janelas", "");
                Numeric(group, "Opacidade", Config.Opacity, 70, 100, 3, v => Config.Opacity = v, "%");
                Numeric(group, "Arredondamento", Config.Radius, 12, 32, 2, v => Config.Radius = v, " px");
                Numeric(group, "Escala da interface", Config.Zoom, 80, 150, 5, v => Config.Zoom = v, "%");
                Toggle(group, "Animar abertura e fechamento", Config.Motion, v => Config.Motion = v);
                Numeric(group, "Duração", Config.Speed, 80, 360, 40, v => Config.Speed = v, " ms");

                // The acrylic group is shown only when build is at least 22621.
                if (build >= 22621)
                {
                    StackPanel glassGroup = Group("Fundo acrílico", "Aplicado à pesquisa a partir da próxima abertura. O Windows controla o desfoque.");
                    string[] glassLevels = { "Desligado", "Suave", "Intenso" };
                    // Config.Glass is used as an index, so it must be 0, 1 or 2. The choice maps
                    // back as "Suave" to 1, "Intenso" to 2 and anything else to 0.
                    Choices(glassGroup, glassLevels[Config.Glass], v => Config.Glass = v == "Suave" ? 1 : v == "Intenso" ? 2 : 0, glassLevels);
                }

                group = Group(DesktopMode, "Escolha a imagem no painel do Windows.");
                Add(group, new UIElement[]
                {
                    Pill("Personalizar papel de parede", () => Launch("ms-settings:personalization-background", false), false)
                });
                return;

            case "Gaming Bar":
                BarPage();
                return;

            case "Widgets":
                WidgetPage();
                return;

            case "Desempenho":
                PerformancePage();
                return;

            case "Segundo plano":
                group = Group("Shield Tray", "Ao fechar as configurações, o Shield continua na bandeja. Clique com o botão direito no escudo para acessar os controles.");
                Toggle(group, "Pausar elementos flutuantes em tela cheia", Config.Quiet, v => Config.Quiet = v);
                Add(group, new UIElement[]
                {
                    Item("\uE777", "Restaurar interface original", Restore, false),
                    Item("\uE72C", "Reiniciar Shield", () =>
                    {
                        // restart is set before Quit is called.
                        restart = true;
                        Quit();
                    }, false),
                    Item("\uE7E8", "Sair do Shield", Quit, false)
                });
                return;

            case "Sobre":
                group = Group("JALMEVIO SHIELD   /   2.1 x64", "Personalize. Otimize. Evolua.\nDesenvolvido por JALMEVIO STORM.");
                Add(group, new UIElement[]
                {
                    Item("\uE8B7", "Abrir configurações e logs locais", () =>
                    {
                        // The folder is created first, so Launch is always given a folder that
                        // exists.
                        Directory.CreateDirectory(Settings.Root);
                        Launch(Settings.Root, false);
                    }, false)
                });
                Group("Atualizações", "Feche o aplicativo pela bandeja e execute o instalador de uma versão mais recente. As preferências são preservadas.");
                return;

            default:
                return;
        }
    }

    /// <summary>
    /// Rebuilds the whole window. A non-navigating repaint keeps the previous scroll offset, while
    /// navigating or the first paint starts at the top.
    /// </summary>
    private void Paint(bool navigate = false)
    {
        double offset = scroll == null || navigate ? 0 : scroll.VerticalOffset;
        Rect area = Area(-1);
        // The scale is the zoom scaled by 0.9, capped by how a 762×586 frame fits the area.
        // Example: Zoom 150 on 1280×680 gives min(1.35, min(1.68, 1.16)) = 1.16.
        double scale = Math.Min(0.9 * Config.Zoom / 100d, Math.Min(area.Width / 762d, area.Height / 586d));
        var root = new DockPanel
        {
            Width = large ? area.Width / scale - 28 : 734,
            Height = large ? area.Height / scale - 28 : 556,
            Margin = new Thickness(0)
        };

        var header = new DockPanel
        {
            Margin = new Thickness(19, 13, 13, 10),
            Height = 42,
            Background = Brushes.Transparent
        };
        // A double-click toggles maximize. A single press drags the window, but only in the normal
        // size.
        header.MouseLeftButtonDown += (s, e) =>
        {
            if (e.ClickCount == 2)
            {
                Maximize();
                return;
            }
            if (!large)
            {
                main.DragMove();
            }
        };
        // DockPanel docks in the order children are added, so Close ends up rightmost, then
        // Maximize, then Minimize.
        Docked(header, Tool("\uE8BB", "Fechar", HidePanel, 14, null), Dock.Right);
        Docked(header, Tool(large ? "\uE923" : "\uE922", large ? "Restaurar" : "Maximizar", Maximize, 14, null), Dock.Right);
        Docked(header, Tool("\uE921", "Minimizar", () => main.WindowState = WindowState.Minimized, 14, null), Dock.Right);
        Docked(header, Logo(39), Dock.Left);
        var titles = new StackPanel { Margin = SymmetricThickness(11, 0), VerticalAlignment = VerticalAlignment.Center };
        Add(titles, new UIElement[] { CreateText("Jalmevio Shield", 16, true, null), CreateText("Configurações", 11.5, false, muted) });
        Add(header, new UIElement[] { titles });
        Docked(root, header, Dock.Top);

        var navigation = new StackPanel { Width = 175, Margin = new Thickness(12, 10, 10, 0) };
        // pages and glyphs are parallel arrays, so glyphs needs at least as many entries as pages.
        for (int i = 0; i < pages.Length; i++)
        {
            string name = pages[i];
            Button entry = Item(glyphs[i], name, () =>
            {
                // Clicking the current page does nothing. Any other page repaints with navigate
                // set, which resets the scroll and fades the body in.
                if (page != name)
                {
                    page = name;
                    if (name == "Gaming Bar")
                    {
                        dockPage = "Modelos";
                    }
                    Paint(true);
                }
            }, page == name);
            entry.Padding = SymmetricThickness(9, 10);
            Add(navigation, new UIElement[] { entry });
        }
        Docked(root, navigation, Dock.Left);
        Docked(root, Rule(true), Dock.Left);

        var content = new DockPanel { Margin = new Thickness(10, 6, 17, 12) };
        TextBlock title = CreateText(page, 20, true, null);
        title.Margin = new Thickness(2, 0, 0, 12);
        Docked(content, title, Dock.Top);

        var actions = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        Button save = Pill("✓   Salvar alterações", () =>
        {
            Config.Save();
            Notice("Preferências salvas.");
        }, true);
        save.Padding = SymmetricThickness(19, 9);
        Docked(actions, save, Dock.Right);
        Button reset = Pill("↺   Restaurar padrões", () =>
        {
            // Reset needs a confirmation item in a popup, and Cancel just closes it.
            PopupMenu(actions, "Restaurar padrões?", menu =>
            {
                Add(menu, new UIElement[]
                {
                    Item("\uE73E", "Confirmar restauração", () =>
                    {
                        // The startup link is removed. Config is then replaced with a new Settings
                        // that carries over only Favorites, Used and History, sets Bar to false
                        // and Mode to "Original", and leaves every other field at the Settings
                        // default.
                        StartupLink(false);
                        Config = new Settings
                        {
                            Bar = false,
                            Mode = "Original",
                            Favorites = Config.Favorites,
                            Used = Config.Used,
                            History = Config.History
                        };
                        // If the default hotkey cannot be registered, Hot falls back to effective.
                        if (!Register(Config.Hot))
                        {
                            Config.Hot = effective;
                        }
                        Apply();
                        Reindex();
                    }, false),
                    Item("\uE8BB", "Cancelar", () => { }, false)
                });
            });
        }, false);
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        Add(actions, new UIElement[] { reset });
        Docked(content, actions, Dock.Bottom);

        // body and scroll are replaced before PanelContent runs, because Group appends its cards
        // to body.
        body = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
        scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Add(content, new UIElement[] { scroll });
        Add(root, new UIElement[] { content });

        PanelContent();
        Surface(main, root, -1, scale);
        // The saved offset is applied only after the new content has been built.
        scroll.ScrollToVerticalOffset(offset);
        if (navigate)
        {
            Fade(body, 0.69, 1, null);
        }
        Sampling();
    }

    /// <summary>
    /// Changes the style in SourceInitialized because the window handle exists only from that
    /// point. The extended style is read, changed and written back, then SetWindowPos is called on
    /// the same handle.
    /// </summary>
    private static void Auxiliary(Window w)
    {
        w.SourceInitialized += (s, e) =>
        {
            IntPtr handle = new WindowInteropHelper(w).Handle;
            // Tool window style without the app-window flag, so it stays off the taskbar.
            SetWindowLongPtr(handle, -20, new IntPtr((GetWindowLongPtr(handle, -20).ToInt64() | Native.ExtendedStyles.Toolwindow) & ~0x40000L));
            SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, 0x37);
        };
    }

    /// <summary>
    /// Allows one pixel of slack on every edge. Example: on a 1920×1080 monitor at the origin, a
    /// window at (1, 0) of size 1919×1080 still counts as covering it.
    /// </summary>
    private static bool Covers(System.Drawing.Rectangle monitor, int left, int top, int width, int height)
    {
        return left <= monitor.Left + 1
            && top <= monitor.Top + 1
            && left + width >= monitor.Right - 1
            && top + height >= monitor.Bottom - 1;
    }

    /// <summary>
    /// Null handles, minimized windows and the desktop surface are never treated as full screen.
    /// </summary>
    private static bool ScreenFilled(IntPtr h)
    {
        var origin = new System.Drawing.Point();
        if (h == IntPtr.Zero || IsIconic(h) || IsDesktopSurface(h))
        {
            return false;
        }
        System.Drawing.Rectangle monitor = System.Windows.Forms.Screen.FromHandle(h).Bounds;
        Bounds rect;
        // The client rectangle starts at 0,0, so Right and Bottom are its width and height. The
        // origin is converted to screen coordinates before comparing.
        if (GetClientRect(h, out rect) && ClientToScreen(h, ref origin) && Covers(monitor, origin.X, origin.Y, rect.Right, rect.Bottom))
        {
            return true;
        }
        // The outer window rectangle is used only for windows that are not maximized, so a
        // maximized window is judged by its client area alone.
        return !IsZoomed(h)
            && GetWindowRect(h, out rect)
            && Covers(monitor, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    /// <summary>
    /// Points to the folder under roaming application data where the taskbar pin shortcuts are
    /// kept.
    /// </summary>
    private static string PinFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar");
    }

    /// <summary>
    /// Returns how many shortcuts were added, or 0 when the folder is missing. known holds the
    /// paths and resolved targets of existing pins plus explorer.exe. names holds the base names of
    /// existing pins plus the explorer labels, so one of these catches any duplicate.
    /// </summary>
    private int MergePinned(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return 0;
        }
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        known.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
        foreach (string pin in Config.Pins)
        {
            known.Add(pin);
            known.Add(ResolvePin(pin));
        }
        var names = new HashSet<string>(Config.Pins.Select(p => Path.GetFileNameWithoutExtension(p)), StringComparer.OrdinalIgnoreCase);
        names.UnionWith(new[] { "File Explorer", "Explorador de Arquivos", "Windows Explorer" });

        int added = 0;
        // Shortcuts are visited in case-insensitive name order, and the loop stops once
        // Config.Pins reaches 12.
        foreach (string link in Directory.GetFiles(folder, "*.lnk").OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase))
        {
            if (Config.Pins.Count >= 12)
            {
                break;
            }
            // A name is reserved as soon as it is seen, so a link skipped for a known target still
            // blocks later links with the same name.
            if (!names.Add(Path.GetFileNameWithoutExtension(link)))
            {
                continue;
            }
            string target = ResolvePin(link);
            // && binds tighter than ||, so a blank target never counts as a match.
            if (known.Contains(link) || !string.IsNullOrWhiteSpace(target) && known.Contains(target))
            {
                continue;
            }
            Config.Pins.Add(link);
            known.Add(link);
            if (!string.IsNullOrEmpty(target))
            {
                known.Add(target);
            }
            added++;
        }
        return added;
    }

    /// <summary>
    /// The automatic import runs once and is recorded in WindowsPinsImported. A manual import
    /// always runs, and test mode always skips.
    /// </summary>
    private void ImportPinned(bool manual)
    {
        if (test || !manual && Config.WindowsPinsImported)
        {
            return;
        }
        try
        {
            int added = MergePinned(PinFolder());
            // The flag is set only after MergePinned succeeds, so a failed automatic import is
            // tried again next time.
            Config.WindowsPinsImported = true;
            if (manual)
            {
                // A manual import applies the change and reports the count. The automatic path
                // only saves.
                Apply();
                Notice(added + " novo(s) atalho(s) importado(s) do Windows. Limite de 12 fixados.");
            }
            else
            {
                Config.Save();
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the user sees a notice only for a manual
            // import.
            Settings.Log("Atalhos fixados: " + ex.GetType().Name);
            if (manual)
            {
                Notice("Não foi possível ler os atalhos fixados.");
            }
        }
    }

    private Button TaskManagerItem()
    {
        return Item("\uE9D9", "Gerenciador de Tarefas", () =>
        {
            // Calls CloseBackground before launching Taskmgr.exe from the system directory.
            CloseBackground();
            Launch(Path.Combine(Environment.SystemDirectory, "Taskmgr.exe"), false);
        }, false);
    }
}
