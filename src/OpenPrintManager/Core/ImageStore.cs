/*
 * Stores images as PNG files under an "images" folder in the config directory. Recent
 * visualizations are named by a local timestamp and found by listing the folder; catalog PNGs are
 * named by GUID and described in catalog.json, and groups are kept in groups.json. Readers log
 * errors and return what they could read, newest first. Writers first read with throwOnError, so
 * an unreadable file stops the write instead of being overwritten. They then change the list and
 * rewrite the whole file. Writers raise Changed after their try block even when the error was only
 * logged, but the early returns for missing or unchanged items skip it.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace OpenPrintManager.Core;

/// <summary>Persistent recent-visualizations + catalog stores (JSON metadata + PNG files; config root).</summary>
public static class ImageStore
{
    /// <summary>
    /// AddRecent keeps this many of the newest recent PNGs and deletes the rest after each save.
    /// </summary>
    public const int MaxRecent = 40;
    public const string DefaultGroupName = "Geral";

    /// <summary>Raised after any change to recent images, groups or catalog items, so
    /// views that captured a snapshot can rebuild instead of going stale.</summary>
    public static event System.Action? Changed;

    /// <summary>
    /// All paths are rebuilt on every access from SettingsStore.ConfigDir(), so they follow
    /// whatever that call returns at the time.
    /// </summary>
    private static string Root => Path.Combine(SettingsStore.ConfigDir(), "images");
    private static string RecentDir => Path.Combine(Root, "recent");
    private static string CatalogDir => Path.Combine(Root, "catalog");
    private static string IndexFile => Path.Combine(Root, "catalog.json");

    /// <summary>Recent visualization files, newest first.</summary>
    public static List<StoredImage> Recent()
    {
        // Ids come from the file name without its extension, which AddRecent makes a local
        // timestamp. If an error occurs part-way, it is logged and the files collected so far are
        // returned.
        var list = new List<StoredImage>();
        try
        {
            if (!Directory.Exists(RecentDir)) return list;
            foreach (var f in new DirectoryInfo(RecentDir).GetFiles("*.png")
                .OrderByDescending(x => x.CreationTime))
                list.Add(new StoredImage { Id = Path.GetFileNameWithoutExtension(f.Name),
                    Created = f.CreationTime, Path = f.FullName });
        }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.Recent: " + ex.Message); }
        return list;
    }

    /// <summary>Catalog entries with existing files, newest first. With throwOnError an unreadable
    /// index throws instead of reading as empty, so writers don't save over it.</summary>
    public static List<StoredImage> Catalog(bool throwOnError = false)
    {
        var entries = new List<StoredImage>();
        try
        {
            if (File.Exists(IndexFile))
            {
                // A file holding JSON null reads as an empty list rather than failing.
                var items = JsonSerializer.Deserialize<List<StoredImage>>(File.ReadAllText(IndexFile)) ?? new();
                foreach (var i in items)
                {
                    // Path is rebuilt from Id rather than taken from the JSON, and entries whose
                    // PNG is missing are left out. Writers save the list returned here, so such
                    // entries disappear from the index at the next write.
                    i.Path = Path.Combine(CatalogDir, i.Id + ".png");
                    if (File.Exists(i.Path)) entries.Add(i);
                }
            }
        }
        catch (Exception ex) when (!throwOnError) { SettingsStore.Log(1, 1, "ImageStore.Catalog: " + ex.Message); }
        // The sort also runs on a partial list left by a logged error, so callers always get
        // newest-first order.
        return entries.OrderByDescending(x => x.Created).ToList();
    }

    /// <summary>
    /// Callers pass the complete list, so this replaces the whole index rather than merging into
    /// it.
    /// </summary>
    private static void SaveIndex(List<StoredImage> items)
    {
        Directory.CreateDirectory(Root);
        File.WriteAllText(IndexFile, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Saves a visualization into recent (oldest dropped beyond MaxRecent).</summary>
    public static void AddRecent(BitmapSource img)
    {
        try
        {
            Directory.CreateDirectory(RecentDir);
            // The id is local time to the millisecond and also becomes the file name that Recent
            // and DeleteRecent use.
            var id = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(img));
            using (var fs = File.Create(Path.Combine(RecentDir, id + ".png"))) enc.Save(fs);
            // Prune oldest.
            var extra = new DirectoryInfo(RecentDir).GetFiles("*.png")
                .OrderByDescending(x => x.CreationTime).Skip(MaxRecent);
            // For example, with 41 files after this save, Skip(40) leaves only the oldest to
            // delete. A file that fails to delete is ignored so that pruning continues.
            foreach (var f in extra) { try { f.Delete(); } catch { } }
        }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.AddRecent: " + ex.Message); }
        // This is raised even when encoding or writing failed, because the failure was only
        // logged.
        Changed?.Invoke();
    }

    private static string GroupsFile => Path.Combine(Root, "groups.json");

    /// <summary>Named labels for organizing catalog items (color cards, drawings…).
    /// With throwOnError an unreadable file throws instead of reading as empty.</summary>
    public static List<ImageGroup> Groups(bool throwOnError = false)
    {
        try
        {
            // A missing groups.json is the normal empty case and is not logged.
            if (File.Exists(GroupsFile))
                return JsonSerializer.Deserialize<List<ImageGroup>>(File.ReadAllText(GroupsFile)) ?? new();
        }
        catch (Exception ex) when (!throwOnError) { SettingsStore.Log(1, 1, "ImageStore.Groups: " + ex.Message); }
        return new List<ImageGroup>();
    }

    private static void SaveGroups(List<ImageGroup> g)
    {
        Directory.CreateDirectory(Root);
        File.WriteAllText(GroupsFile, JsonSerializer.Serialize(g, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Groups(true) makes a corrupt groups.json abort the add instead of being replaced by a
    /// one-item list. The new id is returned even if the save failed.
    /// </summary>
    public static string AddGroup(string name)
    {
        var item = new ImageGroup { Id = Guid.NewGuid().ToString("N"), Name = name };
        try { var g = Groups(true); g.Add(item); SaveGroups(g); }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.AddGroup: " + ex.Message); }
        Changed?.Invoke();
        return item.Id;
    }

    /// <summary>
    /// An unknown id returns before saving or raising Changed.
    /// </summary>
    public static void RenameGroup(string id, string name)
    {
        var g = Groups();
        var item = g.FirstOrDefault(x => x.Id == id); if (item == null) return;
        item.Name = name;
        try { SaveGroups(g); }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.RenameGroup: " + ex.Message); }
        Changed?.Invoke();
    }

    /// <summary>Deletes a group and moves its items to the default group.</summary>
    public static void DeleteGroup(string id)
    {
        try
        {
            // Both files are read before anything is written, so an unreadable index stops the
            // delete before groups.json is changed.
            var g = Groups(true); var entries = Catalog(true);
            g.RemoveAll(x => x.Id == id); SaveGroups(g);
            // Items of the deleted group get an empty Group, the same value AddCatalogImage stores
            // for a null group.
            foreach (var i in entries.Where(i => i.Group == id)) i.Group = string.Empty;
            SaveIndex(entries);
        }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.DeleteGroup: " + ex.Message); }
        Changed?.Invoke();
    }

    public static void SetGroup(string imageId, string? groupId)
    {
        try
        {
            var entries = Catalog(true);
            // These returns are inside the try, so a missing item or an unchanged group skips the
            // save and Changed.
            var item = entries.FirstOrDefault(i => i.Id == imageId); if (item == null) return;
            if (item.Group == groupId) return;
            item.Group = groupId; SaveIndex(entries);
        }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.SetGroup: " + ex.Message); }
        Changed?.Invoke();
    }

    /// <summary>True when the given recent visualization is already in the catalog.</summary>
    public static bool InCatalog(string recentId) => Catalog().Any(c => c.SourceId == recentId);

    /// <summary>Copies a recent visualization into the catalog (no-op if already saved).</summary>
    public static void AddToCatalog(StoredImage recent, string title)
    {
        try
        {
            var entries = Catalog(true);
            // Duplicates are detected by SourceId, the recent file's timestamp id. In that case
            // nothing is copied and Changed is not raised.
            if (entries.Any(c => c.SourceId == recent.Id)) return;
            Directory.CreateDirectory(CatalogDir);
            var id = Guid.NewGuid().ToString("N");
            // recent.Path must be set, as Recent() does. The fresh GUID name means the overwrite
            // flag only matters on a name collision.
            File.Copy(recent.Path!, Path.Combine(CatalogDir, id + ".png"), true);
            // Created is the copy time, not the recent file's time, so the entry sorts as the
            // newest in Catalog.
            entries.Add(new StoredImage { Id = id, Title = title, SourceId = recent.Id, Created = DateTime.Now });
            SaveIndex(entries);
        }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.AddToCatalog: " + ex.Message); }
        Changed?.Invoke();
    }

    /// <summary>Stores a rendered image directly as a catalog item in the given group.</summary>
    public static void AddCatalogImage(BitmapSource img, string title, string? group)
    {
        try
        {
            // The index is read before the PNG is written, so an unreadable index aborts the add
            // before any file is created.
            var entries = Catalog(true);
            Directory.CreateDirectory(CatalogDir);
            var id = Guid.NewGuid().ToString("N");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(img));
            using (var fs = File.Create(Path.Combine(CatalogDir, id + ".png"))) enc.Save(fs);
            // A null group is stored as an empty string.
            entries.Add(new StoredImage { Id = id, Title = title, Group = group ?? string.Empty, Created = DateTime.Now });
            SaveIndex(entries);
        }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.AddCatalogImage: " + ex.Message); }
        Changed?.Invoke();
    }

    public static void Rename(string id, string title)
    {
        try
        {
            // An unknown id or an unchanged title returns without rewriting the index or raising
            // Changed.
            var entries = Catalog(true); var item = entries.FirstOrDefault(c => c.Id == id); if (item == null) return;
            if (item.Title == title) return;
            item.Title = title; SaveIndex(entries);
        }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.Rename: " + ex.Message); }
        Changed?.Invoke();
    }

    public static void DeleteCatalog(string id)
    {
        try
        {
            // The index is saved before the file is deleted. If the delete then fails, the entry
            // is already gone from the index and the PNG stays on disk unlisted.
            var entries = Catalog(true); entries.RemoveAll(c => c.Id == id); SaveIndex(entries);
            File.Delete(Path.Combine(CatalogDir, id + ".png"));
        }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.DeleteCatalog: " + ex.Message); }
        Changed?.Invoke();
    }

    public static void DeleteRecent(string id)
    {
        // The id is the timestamp name that Recent reports. A missing file does not throw.
        try { File.Delete(Path.Combine(RecentDir, id + ".png")); }
        catch (Exception ex) { SettingsStore.Log(1, 1, "ImageStore.DeleteRecent: " + ex.Message); }
        Changed?.Invoke();
    }

    /// <summary>Loads a PNG for thumbnail display, decoded at the given width (0 = native size).
    /// Frozen and cacheable.</summary>
    public static BitmapImage? Load(string path, int decodeWidth = 0)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards
            // and can still be deleted.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Only the width is set, so WPF scales the height to keep the aspect ratio. A value of
            // 0 or less decodes at full size.
            if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            // Freezing makes the bitmap usable from threads other than the one that created it.
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }
}
