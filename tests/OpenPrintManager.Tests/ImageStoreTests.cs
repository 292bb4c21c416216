using OpenPrintManager.Core;
using Xunit;

namespace OpenPrintManager.Tests;

[Collection("AppData")]
public class ImageStoreTests : AppDataFolder
{
    private StoredImage PlaceRecent(string id)
    {
        string dir = Path.Combine(Root, "OpenPrintManager", "images", "recent");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, id + ".png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        return Assert.Single(ImageStore.Recent(), i => i.Id == id);
    }

    [Fact]
    public void Catalog_AddsRecentOnceRenamesAndDeletes()
    {
        int changes = 0;
        Action count = () => changes++;
        ImageStore.Changed += count;
        try
        {
            var recent = PlaceRecent("20260101_120000_000");
            ImageStore.AddToCatalog(recent, "Primeira");
            ImageStore.AddToCatalog(recent, "De novo");
            Assert.True(ImageStore.InCatalog(recent.Id));
            var item = Assert.Single(ImageStore.Catalog());
            Assert.Equal("Primeira", item.Title);
            Assert.True(File.Exists(item.Path));
            Assert.True(changes >= 1);

            int before = changes;
            ImageStore.Rename(item.Id, "Renomeada");
            Assert.Equal("Renomeada", Assert.Single(ImageStore.Catalog()).Title);
            Assert.Equal(before + 1, changes);

            ImageStore.DeleteCatalog(item.Id);
            Assert.Empty(ImageStore.Catalog());
            Assert.False(File.Exists(item.Path));
            ImageStore.DeleteRecent(recent.Id);
            Assert.Empty(ImageStore.Recent());
            Assert.False(File.Exists(recent.Path));
        }
        finally { ImageStore.Changed -= count; }
    }

    [Fact]
    public void Groups_DeletingAGroupSendsItsItemsBackToTheDefault()
    {
        ImageStore.AddToCatalog(PlaceRecent("a"), "A");
        string id = Assert.Single(ImageStore.Catalog()).Id;
        string group = ImageStore.AddGroup("Cores");
        ImageStore.RenameGroup(group, "Paletas");
        Assert.Equal("Paletas", Assert.Single(ImageStore.Groups()).Name);

        ImageStore.SetGroup(id, group);
        Assert.Equal(group, Assert.Single(ImageStore.Catalog()).Group);

        ImageStore.DeleteGroup(group);
        Assert.Empty(ImageStore.Groups());
        Assert.Equal(string.Empty, Assert.Single(ImageStore.Catalog()).Group);
    }

    [Fact]
    public void UnreadableIndexOrGroupsFileIsNotSavedOver()
    {
        ImageStore.AddToCatalog(PlaceRecent("a"), "A");
        string id = Assert.Single(ImageStore.Catalog()).Id;
        string group = ImageStore.AddGroup("Cores");
        string dir = Path.Combine(Root, "OpenPrintManager", "images");
        string index = Path.Combine(dir, "catalog.json"), groups = Path.Combine(dir, "groups.json");
        string partialIndex = File.ReadAllText(index)[..20], partialGroups = File.ReadAllText(groups)[..20];
        File.WriteAllText(index, partialIndex);
        File.WriteAllText(groups, partialGroups);

        ImageStore.AddToCatalog(PlaceRecent("b"), "B");
        ImageStore.SetGroup(id, group);
        ImageStore.Rename(id, "Renomeada");
        ImageStore.AddGroup("Outro");
        ImageStore.DeleteGroup(group);

        Assert.Equal(partialIndex, File.ReadAllText(index));
        Assert.Equal(partialGroups, File.ReadAllText(groups));
    }
}
