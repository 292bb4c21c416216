/*
 * Routes every user action from the home window, tray menu, tray clicks and global hotkeys through
 * the single RunCmd switch, and runs each capture as a small state machine (Home, Waiting, Snip,
 * Home) so only one capture or edit is open at a time. A capture hides the home window, waits on a
 * dispatcher timer, grabs the screen and hands it to a SnipWindow, whose Finished event stores,
 * copies, saves or pins the result. Pins carry a group index and share a global hidden flag.
 * Closed pins feed a bounded restore stack. Preferences edit a clone that ApplySettings compares
 * against the current settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using OpenPrintManager.Capture;
using System.Globalization;
using OpenPrintManager.Core;
using OpenPrintManager.PinUi;
using OpenPrintManager.SnipUi;
using OpenPrintManager.Themes;
using OpenPrintManager.Views;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace OpenPrintManager;

/// <summary>Controlador principal: liga home, bandeja, captura, fixadas, editor e preferências.</summary>
public sealed class AppController
{
    /// <summary>
    /// Mode gates captures. StartCapture and OnEditRequested proceed only from Home. Waiting covers
    /// the timer delay before the screen grab, and Snip covers the open snip window until EndSnip.
    /// </summary>
    private enum Mode { Home, Waiting, Snip }
    /// <summary>
    /// Every action reachable from home ids (CmdIds), tray items (MenuEntry) or hotkeys
    /// (HotkeyTable) ends up as one of these values in RunCmd.
    /// </summary>
    private enum Cmd
    {
        Capture, CaptureCopy, CaptureDelay, Paste, ToggleHide, NextGroup, ClearHistory,
        ToggleHotkeys, CloseAllPins, RestorePin, Prefs, Help, Update, Restart, Quit, Open, ShowHome
    }

    /// <summary>
    /// Initial home status only; after the first action _status holds the last message and is never
    /// reset to this text.
    /// </summary>
    private const string DefaultStatus = "Pronto. Use o ícone da bandeja ou F1 para capturar a tela.";

    /// <summary>
    /// These flags come from command-line switches parsed in the constructor and only steer the
    /// scheduled capture runs: select drives DebugSelect, text drives DebugText, now skips the
    /// auto-quit timer, delay uses the delayed command, and twice starts one more capture after the
    /// first ends.
    /// </summary>
    private readonly bool _snipTest;
    private bool _snipSelect, _snipEdge, _snipNow, _snipDelay, _snipText, _snipTwice;
    /// <summary>
    /// Makes the extra capture requested by --snip-twice happen once, not after every EndSnip.
    /// </summary>
    private bool _didTwice;

    // Configurações / aparência
    private string _cfgPath;
    /// <summary>
    /// ApplySettings replaces this reference wholesale; HotkeyTable and the tray accelerator
    /// getters read it at call time, so they see the current object.
    /// </summary>
    private Settings _settings;
    private Mode _mode = Mode.Home;
    private string _status = DefaultStatus;

    // Lista da home e fixadas
    private readonly HomeWindow _home;
    /// <summary>
    /// Recorded when a capture or edit starts, so EndSnip and a failed grab show the home window
    /// again only if it was visible before.
    /// </summary>
    private bool _homeWasVisible;
    /// <summary>
    /// Live pin windows. OnPinClosed removes entries, and Quit clears the list.
    /// </summary>
    private readonly List<PinWindow> _pins = new();
    /// <summary>
    /// Images of closed pins, oldest first. RestoreClosed pops from the end, and OnPinClosed trims
    /// the front to FechadasMax.
    /// </summary>
    private readonly List<BitmapSource> _closed = new();
    /// <summary>
    /// Snip history handed to SnipWindow for normal captures. SnipPosition reads its last entry,
    /// and TrimHistory drops the oldest ones.
    /// </summary>
    private readonly List<HistEntry> _hist = new();

    // Recorte em curso
    private SnipWindow? _snip;
    /// <summary>
    /// Last capture given to BeginSnip; its origin offsets turn a selection in capture pixels into
    /// screen coordinates in SnipPosition.
    /// </summary>
    private Captured? _cap;
    /// <summary>
    /// History count when the snip opened. If _hist has not grown past it, SnipPosition has no
    /// selection to place a pin from.
    /// </summary>
    private int _histBefore;

    // Estado
    private bool _hidden;
    /// <summary>
    /// Index of the visible pin group, always 0 to 3 because NextGroup wraps with modulo 4.
    /// </summary>
    private int _group;
    /// <summary>
    /// Runtime hotkey switch from the tray; hotkeys are active only when this and the AtalhosAtivos
    /// setting are both true.
    /// </summary>
    private bool _keysOn = true;

    // Atalhos e bandeja
    private HotkeyManager? _hk;
    /// <summary>
    /// Filled by the HotkeyManager.Failed handler during RegisterAll; ApplyHotkeys clears it before
    /// and after each registration.
    /// </summary>
    private readonly List<string> _hkFailed = new();
    private NotifyIcon? _tray;
    private ContextMenuStrip? _menu;
    private ToolStripMenuItem? _miToggleKeys;
    /// <summary>
    /// Pairs tray items with getters for their shortcut text, evaluated in RefreshTrayText so
    /// edited settings show without rebuilding the menu.
    /// </summary>
    private readonly List<(ToolStripMenuItem item, Func<string> keys)> _accel = new();

    // Janelas de gerenciamento
    private PrefsWindow? _prefs;
    private HelpWindow? _help;
    /// <summary>
    /// Set once by Quit; makes Quit run only once and lets the home window close instead of hiding.
    /// </summary>
    private bool _quitting;

    // Edição de imagens
    private StoredImage? _editItem;
    /// <summary>
    /// Non-null _editItem means the snip window edits a stored image. This flag decides whether
    /// StoreResult adds to the catalog or to recent images.
    /// </summary>
    private bool _editFromCatalog;

    /// <summary>
    /// Order matters here: settings load and the theme applies before any window exists, and
    /// hotkeys register before the home window exists, which works because ApplyHotkeys only
    /// touches _status. The debug switches read afterwards are handled by timers that fire once the
    /// dispatcher runs.
    /// </summary>
    public AppController(bool snipTest, string[]? args = null)
    {
        _snipTest = snipTest;
        _cfgPath = SettingsStore.ConfigPath();
        _settings = SettingsStore.Load(_cfgPath);
        // Prévia visual: --tema=claro|escuro (automação de dev).
        string[] dbg = args ?? Array.Empty<string>();
        // A later switch wins, e.g. "--tema=claro --tema=escuro" ends dark. Only the in-memory
        // settings change here, nothing is saved.
        foreach (string a in dbg)
        {
            if (a == "--tema=claro") _settings.TemaEscuro = false;
            else if (a == "--tema=escuro") _settings.TemaEscuro = true;
        }
        ThemeManager.Apply(_settings.TemaEscuro);
        SysUtil.SetResponsive(_settings.Responsivo);

        _hk = new HotkeyManager();
        _hk.Failed += name => _hkFailed.Add(name);
        ApplyHotkeys();

        _home = new HomeWindow(_settings);
        _home.ActionRequested += OnHomeCommand;
        _home.EditRequested += OnEditRequested;
        // Closing the home window just hides it unless Quit is running, so the same instance lives
        // for the whole session.
        _home.Closing += (_, e) => { if (!_quitting) { e.Cancel = true; _home.Hide(); } };

        if (_settings.MostrarTray) BuildTray();
        // With no tray icon the home window is the only way in, so it is always shown then.
        if (_tray is null || Array.IndexOf(dbg, "--show-home") >= 0)
            _home.Show();
        RefreshHome();

        // --edit-shot takes the next two arguments as input and output paths. With args
        // "--edit-shot a.png b.png", ei is 0 and 0+2 < 3 passes; with fewer arguments after it,
        // the switch is ignored.
        int ei = Array.IndexOf(dbg, "--edit-shot");
        if (ei >= 0 && ei + 2 < dbg.Length)
            ScheduleEditShot(dbg[ei + 1], dbg[ei + 2]);

        if (_snipTest)
        {
            _snipEdge   = Array.IndexOf(dbg, "--snip-test-select-edge") >= 0;
            _snipText   = Array.IndexOf(dbg, "--snip-text") >= 0;
            // The edge variant implies a simulated selection.
            _snipSelect = _snipEdge || Array.IndexOf(dbg, "--snip-test-select") >= 0;
            _snipNow    = Array.IndexOf(dbg, "--snip-now") >= 0;
            _snipDelay  = Array.IndexOf(dbg, "--snip-delay") >= 0;
            _snipTwice  = Array.IndexOf(dbg, "--snip-twice") >= 0;
            ScheduleSnipTest();
        }
        // Both windows open 900 ms after construction, on the dispatcher, when both switches are
        // given.
        if (Array.IndexOf(dbg, "--show-prefs") >= 0 || Array.IndexOf(dbg, "--show-help") >= 0)
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                if (Array.IndexOf(dbg, "--show-prefs") >= 0) OpenPrefs();
                if (Array.IndexOf(dbg, "--show-help") >= 0) OpenHelp();
            };
            t.Start();
        }
    }

    // ------------------------------------------------------------------ Ações

    private void OnHomeAction(string key)
    {
        // Maps home button keys to commands; an unknown key does nothing and skips the RefreshHome
        // that RunCmd would do.
        switch (key)
        {
            case "Capture": RunCmd(Cmd.Capture); break;
            case "Paste": RunCmd(Cmd.Paste); break;
            case "OpenImage": RunCmd(Cmd.Open); break;
            case "Prefs": RunCmd(Cmd.Prefs); break;
            case "ToggleHide": RunCmd(Cmd.ToggleHide); break;
            case "CloseAllPins": RunCmd(Cmd.CloseAllPins); break;
        }
    }

    private void OnHomeCommand(string id)
    {
        // Unknown ids are ignored. ShowHome has no id, so the home window cannot request itself.
        if (CmdIds.TryGetValue(id, out var cmd)) RunCmd(cmd);
    }

    private static readonly Dictionary<string, Cmd> CmdIds = new()
    {
        ["capture"] = Cmd.Capture,
        ["capture_copy"] = Cmd.CaptureCopy,
        ["capture_delay"] = Cmd.CaptureDelay,
        ["paste"] = Cmd.Paste,
        ["open"] = Cmd.Open,
        ["hide"] = Cmd.ToggleHide,
        ["group"] = Cmd.NextGroup,
        ["clear_hist"] = Cmd.ClearHistory,
        ["toggle_keys"] = Cmd.ToggleHotkeys,
        ["pins_close"] = Cmd.CloseAllPins,
        ["pins_restore"] = Cmd.RestorePin,
        ["prefs"] = Cmd.Prefs,
        ["help"] = Cmd.Help,
        ["update"] = Cmd.Update,
        ["restart"] = Cmd.Restart,
        ["quit"] = Cmd.Quit,
    };

    /// <summary>
    /// Every command ends with RefreshHome. For captures this shows the state before the delayed
    /// grab, and DoCapture or EndSnip refresh again later.
    /// </summary>
    private void RunCmd(Cmd cmd)
    {
        switch (cmd)
        {
            case Cmd.Capture:
                StartCapture(false, 0);
                break;
            case Cmd.CaptureCopy:
                StartCapture(true, 0);
                break;
            case Cmd.CaptureDelay:
                // The balloon only appears when idle, matching StartCapture, which ignores the
                // call otherwise. With AtrasoS 3 the capture timer becomes 450 + 3000 ms.
                if (_mode == Mode.Home)
                    Notify("Recorte personalizado", $"O recorte começa em {_settings.AtrasoS} s. Prepare a tela.");
                StartCapture(false, Convert.ToInt32(_settings.AtrasoS));
                break;
            case Cmd.Paste:
                Paste();
                break;
            case Cmd.Open:
                OpenImage();
                break;
            case Cmd.ShowHome:
                ShowHome();
                break;
            case Cmd.ToggleHide:
                // AddPin resets this flag to false, so pinning a new image makes all pins in the
                // group visible again.
                _hidden = !_hidden;
                _status = _hidden ? "Imagens fixadas ocultas." : "Imagens fixadas visíveis.";
                UpdatePinVisibility();
                break;
            case Cmd.NextGroup:
                // Groups cycle 0 to 3 and show 1-based, e.g. _group 3 becomes 0 and reads "1 de
                // 4".
                _group = (_group + 1) % 4;
                _status = $"Grupo de imagens {_group + 1} de 4.";
                UpdatePinVisibility();
                int inGroup = _pins.Count(x => x.Group == _group);
                Notify($"Grupo de imagens {_group + 1} de 4",
                    inGroup == 0 ? "Nenhuma imagem fixada neste grupo."
                    : $"{inGroup} {(inGroup == 1 ? "imagem fixada" : "imagens fixadas")} neste grupo.");
                break;
            case Cmd.ClearHistory:
                // Only the in-memory snip history is cleared; images already kept by ImageStore
                // are untouched.
                _hist.Clear();
                _status = "Histórico de recortes limpo.";
                break;
            case Cmd.ToggleHotkeys:
                _keysOn = !_keysOn;
                // When off, ApplyHotkeys registers an empty table, and the tray label flips
                // between enable and disable.
                ApplyHotkeys();
                RefreshTrayText();
                _status = _keysOn ? "Teclas de atalho ativadas." : "Teclas de atalho desativadas.";
                break;
            case Cmd.CloseAllPins:
                // Iterates a copy because closing a pin can remove it from _pins through
                // OnPinClosed, which also makes the images restorable.
                foreach (var pin in _pins.ToList()) pin.Close();
                break;
            case Cmd.RestorePin:
                RestoreClosed();
                break;
            case Cmd.Prefs:
                OpenPrefs();
                break;
            case Cmd.Help:
                OpenHelp();
                break;
            case Cmd.Update:
                _status = "Verificação online de atualizações não está disponível nesta versão.";
                break;
            case Cmd.Restart:
                Restart();
                break;
            case Cmd.Quit:
                Quit();
                break;
        }
        RefreshHome();
    }

    /// <summary>
    /// Lazy iterator whose key strings come from _settings when enumerated. Each handler goes
    /// through RunCmd, so hotkeys get the same mode checks as the menu.
    /// </summary>
    private IEnumerable<(string keys, Action handler)> HotkeyTable()
    {
        yield return (_settings.KCaptura, () => RunCmd(Cmd.Capture));
        yield return (_settings.KCapturaCopia, () => RunCmd(Cmd.CaptureCopy));
        yield return (_settings.KPersonalizado, () => RunCmd(Cmd.CaptureDelay));
        yield return (_settings.KColar, () => RunCmd(Cmd.Paste));
        yield return (_settings.KOcultar, () => RunCmd(Cmd.ToggleHide));
        yield return (_settings.KGrupo, () => RunCmd(Cmd.NextGroup));
    }

    /// <summary>
    /// Failures are gathered while RegisterAll runs and reported as one status line; clearing
    /// afterwards leaves the list empty for the next call.
    /// </summary>
    private void ApplyHotkeys()
    {
        if (_hk is null) return;
        _hkFailed.Clear();
        bool on = _settings.AtalhosAtivos && _keysOn;
        _hk.Enabled = on;
        _hk.RegisterAll(on ? HotkeyTable() : Array.Empty<(string, Action)>());
        if (_hkFailed.Count > 0)
            _status = "Atalhos já usados por outro programa: " + string.Join(", ", _hkFailed);
        _hkFailed.Clear();
    }

    private void Notify(string title, string text)
    {
        // Balloon errors are swallowed, and with no tray _tray is null so nothing happens.
        try { _tray?.ShowBalloonTip(2500, title, text, ToolTipIcon.Info); } catch { /* sem bandeja */ }
    }

    private void ShowHome()
    {
        // Ignored during a capture or edit, when the home window is hidden on purpose and EndSnip
        // decides whether to restore it.
        if (_mode != Mode.Home) return;
        _home.Show();
        if (_home.WindowState == WindowState.Minimized) _home.WindowState = WindowState.Normal;
        _home.Activate();
        _home.RefreshImages();
    }

    // ------------------------------------------------------------------ Bandeja

    private static Icon LoadAppIcon()
    {
        try
        {
            // Uses the embedded icon first; a missing resource or any exception falls back to the
            // drawn icon.
            var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/app.ico"));
            if (res is not null)
                using (var s = res.Stream)
                    return new Icon(s, new Size(32, 32));
        }
        catch { /* cai no ícone gerado */ }
        return MakeTrayIcon();
    }

    private void BuildTray()
    {
        // MenuCompleto picks the full or compact menu. Compact keeps show, capture, paste,
        // preferences and quit; every entry is still built, so _accel holds all of them.
        bool full = _settings.MenuCompleto;

        var menu = new ContextMenuStrip();
        var miShow = MenuEntry("Mostrar janela principal", Cmd.ShowHome);
        miShow.Font = new System.Drawing.Font(miShow.Font, System.Drawing.FontStyle.Bold);
        menu.Items.Add(miShow);
        menu.Items.Add(new ToolStripSeparator());

        // linhas básicas (sempre) × completo
        var miCap    = MenuEntry("Recorte",                   Cmd.Capture,      () => _settings.KCaptura);
        var miCopy   = MenuEntry("Recortar e copiar",         Cmd.CaptureCopy,  () => _settings.KCapturaCopia);
        var miDelay  = MenuEntry("Recorte personalizado",     Cmd.CaptureDelay, () => _settings.KPersonalizado);
        var miPaste  = MenuEntry("Colar",                     Cmd.Paste,        () => _settings.KColar);
        var miHide   = MenuEntry("Ocultar/Exibir todas as imagens", Cmd.ToggleHide, () => _settings.KOcultar);
        var miGroup  = MenuEntry("Mudar para outro grupo de imagens", Cmd.NextGroup, () => _settings.KGrupo);
        var miHist   = MenuEntry("Limpar histórico de recortes", Cmd.ClearHistory);
        var miTog    = MenuEntry("Desativar teclas de atalho", Cmd.ToggleHotkeys);
        // Kept so RefreshTrayText can switch this label between enable and disable.
        _miToggleKeys = miTog;
        var miPrefs  = MenuEntry("Preferências...",           Cmd.Prefs);
        var miHelp   = MenuEntry("Ajuda",                     Cmd.Help);
        var miUpd    = MenuEntry("Verificar por atualizações...", Cmd.Update);
        var miRestart = MenuEntry("Reiniciar",                Cmd.Restart);
        var miQuit   = MenuEntry("Fechar",                    Cmd.Quit);

        var miImgs = new ToolStripMenuItem("Imagens");
        miImgs.DropDownItems.Add(MenuEntry("Restaurar a última imagem fechada", Cmd.RestorePin));
        miImgs.DropDownItems.Add(MenuEntry("Fechar todas as imagens", Cmd.CloseAllPins));

        menu.Items.Add(miCap);
        if (full) { menu.Items.Add(miCopy); menu.Items.Add(miDelay); }
        menu.Items.Add(miPaste);
        if (full)
        {
            menu.Items.Add(miHide); menu.Items.Add(miGroup); menu.Items.Add(miHist);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miTog);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miImgs);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(miPrefs);
        if (full) { menu.Items.Add(miHelp); menu.Items.Add(miUpd); }
        menu.Items.Add(new ToolStripSeparator());
        if (full) menu.Items.Add(miRestart);
        menu.Items.Add(miQuit);
        _menu = menu;

        _tray = new NotifyIcon { Text = "OpenPrintManager", Icon = LoadAppIcon(), ContextMenuStrip = menu, Visible = true };
        // A left click and a double click are told apart by a timer of the system double-click
        // time. Mouse-up starts it, and Capture runs if it expires. The double-click event arrives
        // before the second mouse-up, stops the timer, opens home, and sets ignoreUp so that
        // mouse-up does not start the timer again.
        var clickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime) };
        bool ignoreUp = false;
        clickTimer.Tick += (_, _) => { clickTimer.Stop(); RunCmd(Cmd.Capture); };
        _tray.MouseDoubleClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            clickTimer.Stop();
            ignoreUp = true;
            RunCmd(Cmd.ShowHome);
        };
        _tray.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                if (ignoreUp) { ignoreUp = false; return; }
                clickTimer.Stop();
                // Stop before Start restarts the full interval.
                clickTimer.Start();
            }
            else if (e.Button == MouseButtons.Middle)
                RunCmd(Cmd.Paste);
        };
        RefreshTrayText();
    }

    /// <summary>
    /// Entries with a key getter are added to _accel for shortcut text only; the keys themselves
    /// are handled by HotkeyManager.
    /// </summary>
    private ToolStripMenuItem MenuEntry(string text, Cmd cmd, Func<string>? keys = null)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => RunCmd(cmd);
        if (keys is not null) _accel.Add((item, keys));
        return item;
    }

    private void RefreshTrayText()
    {
        foreach (var (item, keys) in _accel)
            item.ShortcutKeyDisplayString = keys().Replace("Print", "Imprimir");
        if (_miToggleKeys is not null)
            _miToggleKeys.Text = _keysOn ? "Desativar teclas de atalho" : "Ativar teclas de atalho";
    }

    /// <summary>
    /// Returns Keys.None (0) when the string does not parse; otherwise adds modifier flags to the
    /// virtual key.
    /// </summary>
    private static Keys ToKeys(string s)
    {
        if (!Hotkeys.TryParse(s, out var mods, out var vk)) return 0;
        Keys k = (Keys)vk;
        if ((mods & Hotkeys.ModAlt) != 0) k |= Keys.Alt;
        if ((mods & Hotkeys.ModControl) != 0) k |= Keys.Control;
        if ((mods & Hotkeys.ModShift) != 0) k |= Keys.Shift;
        return k;
    }

    /// <summary>
    /// Draws a rounded square pixel by pixel from a signed distance: half-size 12 around (16,16),
    /// corner radius 4, alpha = 0.5 - dist for a one-pixel soft edge. At pixel (15,15) the distance
    /// is -11.5 - 4 = -15.5, so alpha is 1. At (0,0) dx = dy = 3.5, the distance is about 4.95 - 4
    /// = 0.95, so alpha is 0.
    /// </summary>
    private static Icon MakeTrayIcon()
    {
        using var bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                double px = x + 0.5, py = y + 0.5;
                double dx = Math.Abs(px - 16) - 12, dy = Math.Abs(py - 16) - 12;
                double dist = Math.Sqrt(Math.Max(dx, 0) * Math.Max(dx, 0) + Math.Max(dy, 0) * Math.Max(dy, 0))
                              + Math.Min(Math.Max(dx, dy), 0) - 4;
                double alpha = Math.Clamp(0.5 - dist, 0, 1);
                int r = 30, g = 110, b = 220;
                // White bands where Edge holds, with the 12 to 20 middle stretch excluded, leave
                // four L-shaped corner marks inside the square.
                if (px > 7 && px < 25 && py > 7 && py < 25 && (Edge(px) && py is not (> 12 and < 20) || Edge(py) && px is not (> 12 and < 20)))
                { r = g = b = 255; }
                bmp.SetPixel(x, y, System.Drawing.Color.FromArgb((int)(alpha * 255), r, g, b));
            }
        // The Icon wraps the handle from GetHicon, so the bitmap can be disposed when the method
        // returns.
        return Icon.FromHandle(bmp.GetHicon());
    }

    /// <summary>
    /// Three-pixel bands, e.g. pixel centres 8.5, 9.5 and 10.5, plus 21.5 to 23.5.
    /// </summary>
    private static bool Edge(double c) => c is >= 8 and < 11 or >= 21 and < 24;

    // ------------------------------------------------------------------ Recorte

    private void ScheduleEditShot(string input, string output)
    {
        var boot = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        boot.Tick += (_, _) =>
        {
            boot.Stop();
            OnEditRequested(new StoredImage { Path = input }, false);
            var shot = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            shot.Tick += (_, _) =>
            {
                shot.Stop();
                if (_snip?.Content is FrameworkElement root)
                {
                    var rtb = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth),
                        (int)Math.Ceiling(root.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(root);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(rtb));
                    using (var fs = File.Create(output)) enc.Save(fs);
                    Log(1, $"edit-shot: moldura={_snip.WindowStyle} janela={(int)_snip.ActualWidth}x{(int)_snip.ActualHeight}");
                }
                Quit();
            };
            shot.Start();
        };
        boot.Start();
    }

    /// <summary>
    /// The first capture starts 1.5 s after launch. Unless --snip-now is given, the app quits after
    /// 8 s, or 12 s when a selection is simulated.
    /// </summary>
    private void ScheduleSnipTest()
    {
        var t1 = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        t1.Tick += (_, _) =>
        {
            t1.Stop();
            if (_snipDelay) RunCmd(Cmd.CaptureDelay);
            else StartCapture(false, 0);
        };
        t1.Start();
        if (_snipNow) return;
        var t2 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_snipSelect ? 12 : 8) };
        t2.Tick += (_, _) => { t2.Stop(); Quit(); };
        t2.Start();
    }

    /// <summary>
    /// Accepted only from Home, so repeated hotkeys during a capture are ignored. The home window
    /// is hidden here, and the grab runs at least 450 ms later, plus the delay in seconds.
    /// </summary>
    private void StartCapture(bool copy, int delay)
    {
        if (_mode != Mode.Home) return;
        _mode = Mode.Waiting;
        _homeWasVisible = _home.IsVisible;
        _home.Hide();
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450 + delay * 1000) };
        t.Tick += (_, _) => { t.Stop(); DoCapture(copy); };
        t.Start();
    }

    /// <summary>
    /// On failure the mode returns to Home and the home window comes back, so the controller is not
    /// left stuck in Waiting.
    /// </summary>
    private void DoCapture(bool copy)
    {
        Captured cap;
        try { cap = ScreenCapture.Grab(copy); }
        catch (Exception ex)
        {
            _mode = Mode.Home;
            if (_homeWasVisible) _home.Show();
            _status = "Falha ao capturar a tela: " + ex.Message;
            Log(1, _status);
            RefreshHome();
            return;
        }
        BeginSnip(cap);
    }

    /// <summary>
    /// Builds a synthetic capture for editing. The image sits centred on a dark canvas at least
    /// 840*dpi wide, with a margin above and a 170*dpi strip below, scaled to the work area and
    /// never enlarged. At dpi 1 with a 1920x1040 area and a 1000x500 image, availW is 1868, availH
    /// is 810, scale is 1, the canvas is 1032x686, and the image sits at (16,16).
    /// </summary>
    private void OnEditRequested(StoredImage item, bool fromCatalog)
    {
        if (_mode != Mode.Home) return;
        var bmp = ImageStore.Load(item.Path);
        if (bmp is null) { _status = "Não foi possível abrir a imagem para edição."; RefreshHome(); return; }
        double dpi = DpiScale();
        // WorkArea is in device-independent units, so it is multiplied by dpi to compare with
        // image pixels.
        var wa = SystemParameters.WorkArea;
        double minHeaderW = 840 * dpi, margin = 16 * dpi, barH = 170 * dpi;
        // The Max floors keep the available size positive on very small work areas.
        double availW = Math.Max(200, wa.Width * dpi - 2 * margin - 20 * dpi);
        double availH = Math.Max(150, wa.Height * dpi - 44 * dpi - margin - barH);
        double scale = Math.Min(1d, Math.Min(availW / bmp.PixelWidth, availH / bmp.PixelHeight));
        double cw = Math.Round(bmp.PixelWidth * scale), ch = Math.Round(bmp.PixelHeight * scale);
        double minContentW = cw + 2 * margin;
        int width = (int)Math.Round(Math.Max(minContentW, minHeaderW));
        int height = (int)Math.Round(margin + ch + barH);
        double ox = Math.Round((width - cw) / 2);
        double oy = Math.Round(margin);
        var canvas = new DrawingVisual();
        using (var dc = canvas.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(43, 43, 43)), null, new Rect(0, 0, width, height));
            dc.DrawImage(bmp, new Rect(ox, oy, cw, ch));
        }
        var composed = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        composed.Render(canvas);
        composed.Freeze();
        var cap = new Captured
        {
            Image = composed, OriginX = 0, OriginY = 0,
            Windows = new List<Rect>(), Copy = false
        };
        _editItem = item;
        _editFromCatalog = fromCatalog;
        _homeWasVisible = _home.IsVisible;
        // The preset rect is where the image lies on the canvas and becomes the editor's fixed
        // window.
        BeginSnip(cap, new Rect(ox, oy, cw, ch));
    }

    /// <summary>
    /// Edits from the catalog become a new catalog entry in the same group with " (editada)"
    /// appended, and a blank title gives "Imagem (editada)". Everything else, including edits from
    /// outside the catalog, goes to recent images; the source file is not overwritten.
    /// </summary>
    private void StoreResult(BitmapSource img)
    {
        if (_editItem is not null && _editFromCatalog)
        {
            var title = (string.IsNullOrWhiteSpace(_editItem.Title) ? "Imagem" : _editItem.Title) + " (editada)";
            ImageStore.AddCatalogImage(img, title, _editItem.Group);
        }
        else
            ImageStore.AddRecent(img);
    }

    private void BeginSnip(Captured cap, Rect? preset = null)
    {
        _cap = cap;
        _histBefore = _hist.Count;
        // Normal captures get the live _hist list; edits get an empty list, so their selections
        // never reach the shared history.
        var snip = new SnipWindow(cap, _settings, preset is null ? _hist : new List<HistEntry>());
        snip.Finished += OnSnipFinished;
        _snip = snip;
        _mode = Mode.Snip;
        // In edit mode the window is fixed around the image, and it is owned by the home window
        // when that is visible.
        if (preset is { } fixedWin)
        {
            snip.UseEditorWindow(fixedWin);
            if (_home.IsVisible) snip.Owner = _home;
        }
        snip.Show();
        snip.Activate();
        if (_snipSelect) snip.DebugSelect(_snipEdge);
        if (_snipSelect && _snipText) snip.DebugText();
        Log(2, "captura iniciada");
    }

    /// <summary>
    /// Each successful action stores the image before EndSnip. A null image, a save error or a
    /// cancelled save dialog leave the snip window open; a failed clipboard copy still stores the
    /// image and closes.
    /// </summary>
    private void OnSnipFinished(SnipAction action, BitmapSource? img)
    {
        switch (action)
        {
            case SnipAction.Cancel:
                _status = _editItem is not null ? "Edição cancelada." : "Captura cancelada.";
                EndSnip();
                break;
            case SnipAction.Copy:
                if (img is not null)
                {
                    StoreResult(img);
                    Sfx.Snip(_settings);
                    _status = ImageUtil.CopyToClipboard(img, out string err)
                        ? $"Captura copiada ({img.PixelWidth}×{img.PixelHeight})."
                        : $"Erro ao copiar: {err}";
                    EndSnip();
                }
                break;
            case SnipAction.Pin:
                if (img is not null)
                {
                    StoreResult(img);
                    Sfx.Bubble(_settings);
                    // The position is read before EndSnip, which trims _hist and closes the
                    // window.
                    var pos = SnipPosition();
                    EndSnip();
                    AddPin(img, pos);
                    _status = "Captura fixada na tela.";
                }
                break;
            case SnipAction.QuickSave:
                if (img is not null)
                {
                    try
                    {
                        // If QuickSave throws, nothing is stored and the snip stays open for
                        // another try.
                        string path = ImageUtil.QuickSave(img, _settings);
                        StoreResult(img);
                        Sfx.Snip(_settings);
                        _status = "Salvo em " + path;
                        EndSnip();
                    }
                    catch (Exception ex) { _status = "Erro ao salvar: " + ex.Message; Log(1, _status); }
                }
                break;
            case SnipAction.Save:
                if (img is not null)
                {
                    try
                    {
                        // A null path means the dialog was cancelled, so the snip stays open.
                        string? path = ImageUtil.SaveDialog(img, _settings);
                        if (path is not null)
                        {
                            StoreResult(img);
                            Sfx.Snip(_settings);
                            _status = "Salvo em " + path;
                            EndSnip();
                        }
                    }
                    catch (Exception ex) { _status = "Erro ao salvar: " + ex.Message; Log(1, _status); }
                }
                break;
        }
    }

    /// <summary>
    /// Converts the newest selection's top-left corner, whichever of A or B it is, from capture
    /// pixels to screen DIPs. With origin (-1920,0), A (300,200), B (100,50) and dpi 1.5, the pin
    /// lands at about (-1213.3, 33.3).
    /// </summary>
    private Point? SnipPosition()
    {
        if (_cap is null || _hist.Count <= _histBefore) return null;
        var sel = _hist[^1].Sel;
        double dpi = DpiScale();
        double x = _cap.OriginX + Math.Min(sel.A.X, sel.B.X);
        double y = _cap.OriginY + Math.Min(sel.A.Y, sel.B.Y);
        return new Point(x / dpi, y / dpi);
    }

    /// <summary>
    /// The mode returns to Home first, so the --snip-twice timer and ShowHome work again.
    /// Unsubscribing before Close keeps later Finished events from reaching this controller.
    /// </summary>
    private void EndSnip()
    {
        _mode = Mode.Home;
        if (_editItem is not null)
        {
            // In edit mode this replaces any copy or save message with the gallery message; only a
            // cancel keeps its own text.
            if (_status != "Edição cancelada.")
                _status = "Imagem editada: salva como nova na galeria.";
            _editItem = null;
        }
        if (_snipTwice && !_didTwice)
        {
            _didTwice = true;
            var t2 = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            t2.Tick += (_, _) => { t2.Stop(); StartCapture(false, 0); };
            t2.Start();
        }
        var snip = _snip;
        _snip = null;
        if (snip is not null)
        {
            snip.Finished -= OnSnipFinished;
            snip.Close();
        }
        TrimHistory();
        if (_homeWasVisible)
        {
            _home.Show();
            _home.Activate();
        }
        RefreshHome();
    }

    private void TrimHistory()
    {
        // Keeps the newest max entries; 23 entries with max 20 removes the first 3.
        int max = Convert.ToInt32(_settings.HistoricoMax);
        if (_hist.Count > max) _hist.RemoveRange(0, _hist.Count - max);
    }

    // ------------------------------------------------------------------ Fixadas

    private void AddPin(BitmapSource img, Point? pos)
    {
        // A new pin joins the current group and clears the hidden flag, so it appears at once.
        _hidden = false;
        var pin = new PinWindow(img, _settings, pos, _group);
        pin.PinClosed += OnPinClosed;
        _pins.Add(pin);
        UpdatePinVisibility();
        RefreshHome();
    }

    private void UpdatePinVisibility()
    {
        foreach (var pin in _pins)
            pin.SetGroupVisible(!_hidden && pin.Group == _group);
        RefreshHome();
    }

    private void OnPinClosed(PinWindow pin)
    {
        _pins.Remove(pin);
        _closed.Add(pin.Image);
        // With FechadasMax 5, the sixth closed image drops the oldest at index 0.
        int max = Convert.ToInt32(_settings.FechadasMax);
        if (_closed.Count > max) _closed.RemoveRange(0, _closed.Count - max);
        RefreshHome();
    }

    private void RestoreClosed()
    {
        // Last closed comes back first; it joins the current group at the default position, not
        // its old group.
        if (_closed.Count == 0) return;
        var img = _closed[^1];
        _closed.RemoveAt(_closed.Count - 1);
        AddPin(img, null);
    }

    // ------------------------------------------------------------------ Colar / abrir

    private void Paste()
    {
        var s = _settings;
        try
        {
            // Prioridade da imagem na área de transferência.
            if (System.Windows.Clipboard.ContainsImage())
            {
                var t = System.Windows.Clipboard.GetImage();
                if (t is not null) { AddPin(Frozen(t), null); _status = "Imagem fixada na tela."; return; }
            }
            // Depois o caminho de arquivo copiado.
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                foreach (string f in System.Windows.Clipboard.GetFileDropList())
                {
                    // Files only become pins when CaminhoViraImagem is on; files that fail to load
                    // as images are skipped through TryLoadBitmap returning null.
                    if (s.CaminhoViraImagem && File.Exists(f) && TryLoadBitmap(f) is { } bm)
                    { AddPin(bm, null); _status = "Imagem do arquivo copiado fixada."; return; }
                }
            }
            // Por último o texto (detecta cor).
            if (System.Windows.Clipboard.ContainsText())
            {
                string text = System.Windows.Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Colour text wins over a path, e.g. "#1e90ff" gives (30,144,255) and a card
                    // labelled "#1E90FF".
                    if (ParseColor(text) is var (r, g, b))
                    {
                        string hex = "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
                        AddPin(ImageUtil.ColorCard(hex, Color.FromRgb(r, g, b)), null);
                        _status = $"Cartão de cor {hex} fixado.";
                    }
                    else
                    {
                        string stripped = text.Trim();
                        if (s.CaminhoViraImagem && File.Exists(stripped) && TryLoadBitmap(stripped) is { } bm)
                        { AddPin(bm, null); _status = "Imagem do arquivo copiado fixada."; return; }
                        // The untrimmed text is rendered, so its whitespace and line breaks reach
                        // the image.
                        AddPin(ImageUtil.TextImage(text, s), null);
                        _status = "Texto fixado como imagem.";
                    }
                    return;
                }
            }
        }
        catch (ExternalException ex)
        {
            Log(1, $"Área de transferência indisponível: {ex.Message}");
            _status = "Não foi possível acessar a área de transferência.";
            return;
        }
        // Reached only when nothing was pinned above.
        if (_closed.Count > 0) { RestoreClosed(); _status = "Última imagem fechada foi restaurada."; return; }
        _status = "A área de transferência está vazia.";
    }

    private void OpenImage()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Abrir imagem",
            Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp"
        };
        if (dlg.ShowDialog() != true) return;
        // LoadBitmap throws on unreadable files; the message goes to the status line.
        try { AddPin(LoadBitmap(dlg.FileName), null); _status = "Imagem fixada: " + dlg.FileName; }
        catch (Exception ex) { _status = "Erro ao abrir a imagem: " + ex.Message; }
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so the file is not kept open, and Freeze lets
    /// the image be used from other threads. An absolute Uri needs a full path; a relative one
    /// throws.
    /// </summary>
    private static BitmapImage LoadBitmap(string path)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    private static BitmapImage? TryLoadBitmap(string path)
    {
        try { return LoadBitmap(path); }
        catch (Exception) { return null; }
    }

    private static BitmapSource Frozen(BitmapSource src)
    {
        // Freezes when possible and returns the same instance.
        if (src.CanFreeze && !src.IsFrozen) src.Freeze();
        return src;
    }

    /// <summary>Interpreta "#RRGGBB", "#RGB" ou
    /// "r, g, b" em float 0–1 / inteiros 0–255.</summary>
    internal static (byte r, byte g, byte b)? ParseColor(string s)
    {
        // "#abc" expands to "aabbcc"; any other length, or non-hex digits, gives null. Otherwise
        // commas and/or whitespace separate exactly three numbers.
        string t = s.Trim();
        if (t.StartsWith("#", StringComparison.Ordinal))
        {
            string hex = t[1..];
            if (hex.Length == 3) hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
            // The six digits fill 24 bits; each shift and byte cast takes one channel, e.g.
            // 0x1E90FF gives 0x1E, 0x90, 0xFF.
            if (hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint c))
                return ((byte)(c >> 16), (byte)(c >> 8), (byte)c);
            return null;
        }
        var parts = t.Split(',').SelectMany(p => p.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToArray();
        if (parts.Length != 3) return null;
        var v = new float[3];
        for (int i = 0; i < 3; i++)
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                return null;
        // The float form needs every value in 0 to 1 and at least one fraction: "0.5, 1, 0" gives
        // (127,255,0). "1 1 1" has no fraction and falls to the integer form (1,1,1). "1.5 2 3"
        // fits neither and gives null.
        if (v.All(x => x >= 0f && x <= 1f) && v.Any(x => x % 1f != 0f))
            return (Unit(v[0]), Unit(v[1]), Unit(v[2]));
        if (v.All(x => x >= 0f && x <= 255f && x % 1f == 0f))
            return ((byte)v[0], (byte)v[1], (byte)v[2]);
        return null;
    }

    /// <summary>
    /// Truncates rather than rounds, so 0.5 becomes 127.
    /// </summary>
    private static byte Unit(float v) => (byte)Math.Clamp((int)(v * 255f), 0, 255);

    // ------------------------------------------------------------------ Janelas

    private void OpenPrefs()
    {
        // Single instance. The window edits a clone, and each Apply is cloned again, so the
        // controller never shares its settings object with the window.
        if (_prefs is not null) { _prefs.Activate(); return; }
        var w = new PrefsWindow(_settings.Clone(), _cfgPath);
        w.ApplyRequested += s =>
        {
            ApplySettings(s.Clone());
        };
        w.ActionRequested += key =>
        {
            switch (key)
            {
                case "OpenLog": SysUtil.OpenPath(new FileInfo(SettingsStore.LogPath()).FullName); break;
                case "OpenFolder": SysUtil.OpenPath(SettingsStore.ConfigDir()); break;
                case "OpenIni": SysUtil.OpenPath(_cfgPath); break;
                // CheckFileExists is off so a new file can be chosen. Only the path changes;
                // settings are not reloaded, and the next ApplySettings saves to the new path.
                case "ChangePath":
                    var dlg = new OpenFileDialog { Filter = "config.ini|*.ini|Todos|*.*", CheckFileExists = false };
                    if (dlg.ShowDialog() == true)
                    {
                        SettingsStore.SetConfigPath(dlg.FileName);
                        _cfgPath = dlg.FileName;
                    }
                    break;
                case "CheckUpdate":
                    w.SetUpdateMessage("Você já está na versão mais recente.");
                    break;
            }
        };
        // Cleared on close so the next OpenPrefs builds a fresh window.
        w.Closed += (_, _) => _prefs = null;
        _prefs = w;
        w.Show();
    }

    private void OpenHelp()
    {
        if (_help is not null) { _help.Activate(); return; }
        var w = new HelpWindow();
        w.Closed += (_, _) => _help = null;
        _help = w;
        w.Show();
    }

    /// <summary>
    /// Compares old against new and reapplies only the theme, startup, responsiveness and hotkeys
    /// when they changed. History trim, home refresh and saving run every time, and the tray menu
    /// built at startup is left as it is.
    /// </summary>
    private void ApplySettings(Settings neu)
    {
        Settings old = _settings;
        _settings = neu;
        if (old.TemaEscuro != neu.TemaEscuro) ThemeManager.Apply(neu.TemaEscuro);
        if (old.IniciarSistema != neu.IniciarSistema)
            SysUtil.SetStartup(neu.IniciarSistema, "OpenPrintManager");
        if (old.Responsivo != neu.Responsivo) SysUtil.SetResponsive(neu.Responsivo);
        if (old.AtalhosAtivos != neu.AtalhosAtivos || old.KCaptura != neu.KCaptura
            || old.KCapturaCopia != neu.KCapturaCopia || old.KPersonalizado != neu.KPersonalizado
            || old.KColar != neu.KColar || old.KOcultar != neu.KOcultar || old.KGrupo != neu.KGrupo)
        {
            ApplyHotkeys();
            RefreshTrayText();
        }
        TrimHistory();
        _home.Refresh(neu);
        // A save error is only logged; the new settings stay in effect in memory.
        try { SettingsStore.Save(_cfgPath, _settings); }
        catch (Exception ex) { Log(1, "Erro ao salvar configurações: " + ex.Message); }
        RefreshHome();
    }

    /// <summary>
    /// Starts a new instance with --reiniciar and then quits. If the start throws, the app keeps
    /// running; with no process path it just quits.
    /// </summary>
    private void Restart()
    {
        string? path = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, ArgumentList = { "--reiniciar" } });
            }
            catch (Exception ex) { Log(1, "Falha ao reiniciar: " + ex.Message); return; }
        }
        Quit();
    }

    /// <summary>
    /// Runs once. Pins are unsubscribed before closing so teardown does not fill _closed or refresh
    /// the home window, the tray is hidden before disposal to remove its icon, and application
    /// shutdown comes last.
    /// </summary>
    public void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        foreach (var pin in _pins.ToList())
        {
            pin.PinClosed -= OnPinClosed;
            pin.Close();
        }
        _pins.Clear();
        if (_snip is not null)
        {
            _snip.Finished -= OnSnipFinished;
            _snip.Close();
            _snip = null;
        }
        _prefs?.Close();
        _help?.Close();
        _hk?.Dispose();
        _hk = null;
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
        _menu?.Dispose();
        _menu = null;
        System.Windows.Application.Current?.Shutdown();
    }

    private void RefreshHome()
    {
        // Pushes the status, pin count, group, hidden flag and tray presence to the home window in
        // one call.
        _home.SetState(_status, _pins.Count, _group, _hidden, _tray is not null);
    }

    /// <summary>
    /// Passes the configured LogNivel as the threshold, so SettingsStore.Log compares it with the
    /// message level.
    /// </summary>
    private void Log(int level, string msg) =>
        SettingsStore.Log(level, Convert.ToInt32(_settings.LogNivel), msg);

    // ------------------------------------------------------------------ Util

    private static double DpiScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX / 96.0;
        }
        catch (Exception) { return 1.0; }
    }
}
