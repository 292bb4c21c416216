using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace OpenPrintManager.Core;

/// <summary>
/// Parses a hotkey string such as "Print", "Ctrl+Shift+A", "Alt+Q" into the
/// RegisterHotKey arguments.
/// </summary>
public static class Hotkeys
{
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;

    /// <summary>Named keys and aliases recognised by the parser.</summary>
    private static readonly Dictionary<string, uint> Named = new(StringComparer.Ordinal)
    {
        { "print", 0x2C }, { "imprimir", 0x2C }, { "printscreen", 0x2C },
        { "prtsc", 0x2C }, { "snapshot", 0x2C },
        { "space", 0x20 }, { "enter", 0x0D }, { "return", 0x0D }, { "tab", 0x09 },
        { "escape", 0x1B }, { "esc", 0x1B }, { "backspace", 0x08 },
        { "delete", 0x2E }, { "del", 0x2E }, { "insert", 0x2D }, { "ins", 0x2D },
        { "home", 0x24 }, { "end", 0x23 }, { "pageup", 0x21 }, { "pgup", 0x21 },
        { "pagedown", 0x22 }, { "pgdn", 0x22 }, { "left", 0x25 }, { "up", 0x26 },
        { "right", 0x27 }, { "down", 0x28 }, { "pause", 0x13 }, { "break", 0x13 },
        { "capslock", 0x14 }, { "numlock", 0x90 }, { "scrolllock", 0x91 }
    };

    /// <summary>
    /// Parses the given hotkey string. Returns false if it is malformed or if the
    /// main key is missing.
    /// </summary>
    public static bool TryParse(string? s, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        string trimmed = (s ?? string.Empty).Trim();
        if (trimmed.Length == 0) return false;
        bool haveKey = false;
        foreach (string raw in trimmed.Split('+'))
        {
            string part = raw.Trim().ToLowerInvariant();
            switch (part)
            {
                case "ctrl": case "control": modifiers |= ModControl; break;
                case "shift": modifiers |= ModShift; break;
                case "alt": modifiers |= ModAlt; break;
                case "win": case "windows": case "meta": case "cmd": case "command":
                case "super": modifiers |= ModWin; break;
                default:
                    // A second main key, or any token that is neither a modifier nor a known key,
                    // rejects the whole string. An empty part from "Ctrl++A" or a trailing "+"
                    // also fails here, so the plus key itself cannot be written.
                    if (haveKey || !TryKey(part, out uint k)) return false;
                    vk = k;
                    haveKey = true;
                    break;
            }
        }
        // Modifiers alone, as in "Ctrl+Shift", give false because there is no main key.
        return haveKey;
    }

    private static bool TryKey(string p, out uint vk)
    {
        vk = 0;
        if (p.Length == 0) return false;
        // The lookup is ordinal, so it matches only because TryParse lowercased the part first.
        if (Named.TryGetValue(p, out vk)) return true;
        if (p.Length == 1)
        {
            char c = p[0];
            // Letters map in order, e.g. "c" gives 0x41 + 2 = 0x43.
            if (c is >= 'a' and <= 'z') { vk = 0x41u + (uint)(c - 'a'); return true; }
            if (c is >= '0' and <= '9') { vk = 0x30u + (uint)(c - '0'); return true; }
            return false;
        }
        // "keya" retries as "a". The length check leaves exactly one character, so "key5" is also
        // accepted.
        if (p.StartsWith("key", StringComparison.Ordinal) && p.Length == 4)
            return TryKey(p[3..], out vk);
        if (p.StartsWith("digit", StringComparison.Ordinal) && p.Length == 6)
            return TryKey(p[5..], out vk);
        if (p.StartsWith("numpad", StringComparison.Ordinal) && p.Length == 7 && p[6] is >= '0' and <= '9')
        {
            vk = 0x60u + (uint)(p[6] - '0');
            return true;
        }
        // NumberStyles.None rejects signs and spaces but allows leading zeros, so "f05" is
        // accepted. "f0" and "f25" fail the range check. F5 gives 0x70 + 4 = 0x74.
        if (p[0] == 'f' && int.TryParse(p[1..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n) && n is >= 1 and <= 24)
        {
            vk = 0x70u + (uint)(n - 1);
            return true;
        }
        return false;
    }
}

/// <summary>
/// Registers app shortcuts as global hotkeys on an invisible message window and
/// raises a callback for each one.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private readonly HwndSource _source;
    private readonly HwndSourceHook _hook;
    private readonly Dictionary<int, Action> _actions = new();
    private readonly List<(string Gesture, Action Handler)> _entries = new();
    private int _nextId = 1;
    private bool _disposed;
    private bool _enabled = true;

    /// <summary>
    /// Creates the invisible message-only window that receives the hotkey messages.
    /// </summary>
    public HotkeyManager()
    {
        var parameters = new HwndSourceParameters("OpenPrintManager.Hotkeys")
        {
            ParentWindow = new IntPtr(-3), // HWND_MESSAGE - invisible message-only window
            WindowStyle = 0
        };
        _source = new HwndSource(parameters);
        // Kept in a field so Dispose removes the same delegate instance and it stays referenced
        // while hooked.
        _hook = WndProc;
        _source.AddHook(_hook);
    }

    /// <summary>
    /// Raised with the gestures that could not be registered after the whole batch
    /// was tried, so the caller can report them to the user.
    /// </summary>
    public event Action<string>? Failed;

    /// <summary>
    /// Whether the gestures take effect. With it off they are released all at once.
    /// </summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Setting the same value does nothing, so it does not re-register or raise Failed
            // again.
            if (_enabled == value) return;
            _enabled = value;
            Apply();
        }
    }

    /// <summary>
    /// Registers every gesture as a global shortcut. Gestures that could not be
    /// parsed are skipped; those taken by another application are reported through
    /// <see cref="Failed"/>.
    /// </summary>
    public void RegisterAll(IEnumerable<(string Gesture, Action Handler)> items)
    {
        _entries.Clear();
        _entries.AddRange(items);
        Apply();
    }

    /// <summary>
    /// Releases the current registrations and registers the current list again. Called
    /// when the list changes or the shortcuts are suspended.
    /// </summary>
    private void Apply()
    {
        // This runs before the early return, so disabling or disposing still releases everything.
        // It also keeps a gesture from colliding with this window's own earlier registration.
        UnregisterCurrent();
        if (_disposed || !_enabled) return;
        var failures = new List<string>();
        foreach (var (gesture, handler) in _entries)
        {
            if (!Hotkeys.TryParse(gesture, out uint mods, out uint vk)) continue;
            // Ids are never reused, so a WM_HOTKEY carrying an id from an earlier batch finds no
            // handler. Gestures that do not parse take no id.
            int id = _nextId++;
            if (Native.RegisterHotKey(_source.Handle, id, mods, vk))
                _actions[id] = handler;
            else
                failures.Add(gesture);
        }
        // Failed is raised once per batch, with the gestures joined by commas.
        if (failures.Count > 0) Failed?.Invoke(string.Join(", ", failures));
    }

    private void UnregisterCurrent()
    {
        foreach (int id in _actions.Keys)
            Native.UnregisterHotKey(_source.Handle, id);
        _actions.Clear();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            // wParam carries the id that was passed to RegisterHotKey.
            int id = wParam.ToInt32();
            if (_actions.TryGetValue(id, out var handler) && handler != null)
            {
                handled = true;
                handler.Invoke();
            }
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Unregistering needs the window handle, so it runs before the source is disposed. Setting
        // _disposed stops any later Apply from registering again.
        UnregisterCurrent();
        _disposed = true;
        _source.RemoveHook(_hook);
        _source.Dispose();
    }

    private static class Native
    {
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterHotKey(nint hWnd, int id);
    }
}
