using System.Globalization;
using System.Windows.Media;

namespace OpenPrintManager.Core;

/// <summary>Config folder, config.ini (load/save) and the log file.</summary>
public static class SettingsStore
{
    private const string AppName = "OpenPrintManager";

    /// <summary>The program's folder under the user's application data (created when missing).</summary>
    public static string ConfigDir()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
        // Called on every path lookup, so the folder is recreated if it was removed while running.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Remembers the config.ini chosen by the user for later starts.</summary>
    private static string PointerFile => Path.Combine(ConfigDir(), "config_path.txt");

    /// <summary>The config.ini in use: the one chosen with <see cref="SetConfigPath"/>, else the default.</summary>
    public static string ConfigPath()
    {
        try
        {
            string pointer = PointerFile;
            if (File.Exists(pointer))
            {
                string chosen = File.ReadAllText(pointer).Trim();
                // An empty or blank pointer file falls back to the default path. Other exception
                // types are not caught here.
                if (chosen.Length > 0) return chosen;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return Path.Combine(ConfigDir(), "config.ini");
    }

    public static void SetConfigPath(string path) => File.WriteAllText(PointerFile, path);

    /// <summary>Reads key=value lines; a missing file, key or bad value keeps the default. Never throws.</summary>
    public static Settings Load(string path)
    {
        var st = new Settings();
        try
        {
            if (!File.Exists(path)) return st;
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                // Skips lines with no '=' and lines with an empty key. Only the first '=' splits,
                // so values may contain '='.
                if (i <= 0) continue;
                // GetProperty is case-sensitive by default, so keys must match member names
                // exactly. Unknown keys are ignored.
                var prop = typeof(Settings).GetProperty(line[..i].Trim());
                // Values are trimmed, so string settings lose leading and trailing spaces.
                if (prop is not null && Parse(prop.PropertyType, line[(i + 1)..].Trim()) is { } value)
                    prop.SetValue(st, value);
            }
        }
        catch (Exception ex) { Log(1, 1, "SettingsStore.Load: " + ex.Message); }
        return st;
    }

    /// <summary>Writes every member as key=value (may throw).</summary>
    public static void Save(string path, Settings st)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllLines(path, typeof(Settings).GetProperties()
            .Select(p => p.Name + "=" + Format(p.GetValue(st))));
    }

    private static object? Parse(Type t, string v)
    {
        var inv = CultureInfo.InvariantCulture;
        if (t == typeof(string)) return v;
        if (t == typeof(bool)) return bool.TryParse(v, out bool b) ? b : null;
        if (t == typeof(int)) return int.TryParse(v, NumberStyles.Integer, inv, out int n) ? n : null;
        if (t == typeof(double))
            return double.TryParse(v, NumberStyles.Float, inv, out double d) && double.IsFinite(d) ? d : null;
        // Colors round-trip through TryParseColor with the #RRGGBB form Format writes.
        if (t == typeof(Color)) return ImageUtil.TryParseColor(v, out Color c) ? c : null;
        return null;
    }

    private static string Format(object? v) => v switch
    {
        Color c => $"#{c.R:X2}{c.G:X2}{c.B:X2}",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v?.ToString() ?? string.Empty,
    };

    public static string LogPath() => Path.Combine(ConfigDir(), "OpenPrintManager.log");

    /// <summary>Appends a timestamped line when 0 &lt; level &lt;= nivel. Never throws.</summary>
    public static void Log(int level, int nivel, string msg)
    {
        // For example, Log(1, 1, ...) writes and Log(2, 1, ...) is skipped.
        if (level <= 0 || level > nivel) return;
        try
        {
            File.AppendAllText(LogPath(),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + msg + Environment.NewLine);
        }
        catch (Exception) { }
    }
}
