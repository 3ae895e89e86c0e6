// Jobs of the games page (shared/JOBS.md 18-22), through the example's scene, the update tree's
// sample zips and the board stand-in.
using System.IO;
using System.IO.Compression;
using System.Linq;
using BoardStandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class GameJobTests
{
    // Picks sample zips in the games page's zip dialog.
    static void AddZips(Stage s, params string[] zips)
    {
        s.Do("click GamesZip", "pick " + string.Join(" ", zips.Select(z => Path.Combine(Stage.Samples, z))), "wait 0.3");
    }

    // Syncs and waits until the list shows the given count of installed games again.
    static void Sync(Stage s, int installed)
    {
        s.Do("click GamesSync");
        Assert.True(s.Until("Sync finished."));
        Assert.True(EngineHost.RunUntil(() => Scene.Games.installedText.GetComponent<TMP_Text>().text == "(" + installed + ")", 10f));
    }

    static byte[] ZipEntry(string zip, string name)
    {
        using (ZipArchive z = ZipFile.OpenRead(Path.Combine(Stage.Samples, zip)))
        using (Stream e = z.GetEntry(name).Open())
        {
            MemoryStream m = new MemoryStream();
            e.CopyTo(m);
            return m.ToArray();
        }
    }

    // A file of the served update tree, by its name
    static byte[] Served(string name)
    {
        return File.ReadAllBytes(Directory.GetFiles(Path.Combine(Stage.Root, "www"), name, SearchOption.AllDirectories).Single());
    }

    static Store.Entry Saved(Stage s, int id)
    {
        lock (s.Board.State) return s.Board.State.Find(id);
    }

    static void Install(Stage s, int id, int size)
    {
        lock (s.Board.State) s.Board.State.Files.Add(new Store.Entry { Id = id, Size = size, Data = new byte[0] });
    }

    static Color[] Bar()
    {
        return Scene.Games.freeBar.GetComponentsInChildren<Image>(true).Select(i => i.color).ToArray();
    }

    [Fact]
    public void InstalledListShowsTheFatsGamesFreeTextAndBar()
    {
        using (Stage s = new Stage())
        {
            Install(s, 186, 1);   // a homebrew slot is not a row of this list
            s.Connect(2);
            string shown = s.Show("InstalledView");
            Assert.Contains("Astro Chase", shown);
            Assert.Contains("Bumper Cars", shown);
            Assert.Contains("Cavern Run", shown);
            Assert.Contains("(3)", shown);
            Assert.Contains("82% FREE", shown);   // 105 of 128 blocks free
            GameInterface g = Scene.Games;
            Assert.Equal(9, Bar().Count(c => c.Equals(g.segmentGreen)));

            // Nearly full: the refreshed text and one red block
            Install(s, 12, 103);
            s.Do("click GamesRefresh");
            Assert.True(EngineHost.RunUntil(() => g.freeText.GetComponent<TMP_Text>().text == "1% FREE", 10f));
            Assert.Equal(new[] { g.segmentRed }, Bar().Where(c => !c.Equals(g.segmentOff)).ToArray());
            Assert.Contains("Jumper", s.Show("InstalledView"));
        }
    }

    [Fact]
    public void AfterADisconnectTheListWaitsForTheNextHandshake()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            AddZips(s, "delta.zip");
            s.Do("click GamesBack", "click MainConnectButton");
            Assert.True(s.Until("Connection Failed"));
            s.Do("wait 0.3");
            string shown = s.Show("InstalledView");
            Assert.Contains("Connect to see installed games.", shown);
            Assert.DoesNotContain("Astro", shown);

            s.Do("click MainConnectButton", "wait 0.5", "click WifiOK");
            Assert.True(EngineHost.RunUntil(() => s.Output.Split("Install filter from the FAT").Length == 3, 15f));
            Assert.True(EngineHost.RunUntil(() => Scene.Games.freeText.GetComponent<TMP_Text>().text == "82% FREE", 5f));
            shown = s.Show("InstalledView");
            Assert.Contains("(3)", shown);
            Assert.Contains("SegmentAdd: [00]", shown);

            // the board drops the link during a sync: its progress panel closes
            AddZips(s, "delta.zip");
            s.Do("click AddGamesButton", "click GamesSync");
            Assert.True(s.Until("CMD: save 4,2"));
            s.Board.Stop();
            Assert.True(EngineHost.RunUntil(() => Scene.Games.progressPanel.GetComponent<Animator>().GetBool("isHidden"), 5f));
        }
    }

    [Fact]
    public void AddingAGameFromItsOwnZipListsItAsAdded()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            AddZips(s, "delta.zip");   // delta.1 is in the zip as dw-1.bin
            string shown = s.Show("InstalledView");
            Assert.Contains("Delta Wing", shown);
            Assert.Contains("SegmentAdd: [01]", shown);
            Assert.Contains("(3)", shown);
        }
    }

    [Fact]
    public void AddingFromZipsOffersMergedSetsListsMissingFilesAndRefusesTheRest()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            // parent and clone in one zip: both offered; only the checked one is added
            AddZips(s, "eagle.zip");
            string offered = s.Show("RomsPanel");
            Assert.Contains("Eagle Strike", offered);
            Assert.Contains("Eagle Strike (Japan)", offered);
            s.Do("toggle \"Eagle Strike (Japan)\" off", "click AddGamesButton");
            string shown = s.Show("InstalledView");
            Assert.Contains("Eagle Strike", shown);
            Assert.DoesNotContain("Japan", shown);

            // a file missing: its dialog lists it, and nothing is added
            AddZips(s, "falcon.zip");
            Assert.Contains("falcon.3 is missing (falcon.zip)", s.Show("RomInfoPanel"));
            s.Do("click RomInfoClose");
            Assert.DoesNotContain("Falcon", s.Show("InstalledView"));

            // a complete and an incomplete zip: the incomplete row shows its missing file, and
            // closing that dialog comes back to the offer
            AddZips(s, "falcon.zip", "delta.zip");
            s.Do("click \"Falcon Patrol\"");
            Assert.Contains("falcon.3 is missing", s.Show("RomInfoPanel"));
            s.Do("click RomInfoClose");
            Assert.DoesNotContain("(hidden)", s.Show("RomsPanel"));
            s.Do("click AddGamesButton");
            Assert.Contains("SegmentAdd: [02]", s.Show("InstalledView"));

            // installed, already added, and a zip that matches nothing
            foreach (string zip in new[] { "astro.zip", "delta.zip" })
            {
                AddZips(s, zip);
                Assert.Contains("Game(s) have already been added/installed", s.Show("GamesInfoPanel"));
                s.Do("click GamesInfoOK");
            }
            AddZips(s, "nothing.zip");
            Assert.Contains("No matching romset(s) found.", s.Show("GamesInfoPanel"));
            s.Do("click GamesInfoOK");
            Assert.Contains("SegmentAdd: [02]", s.Show("InstalledView"));
        }
    }

    [Fact]
    public void AGameOverTheBiosPackLimitIsNotAdded()
    {
        using (Stage s = new Stage(bios: 13))
        {
            s.Connect(2);
            AddZips(s, "giant.zip");   // 50 sectors: bios 13 takes 48
            Assert.Contains("Needs BIOS 14 or later (pack over 48 sectors): Giant Robo", s.Show("GamesInfoPanel"));
            Assert.Contains("SegmentAdd: [00]", s.Show("InstalledView"));
        }
    }

    [Fact]
    public void SyncErasesRemovedGamesAndSavesEachBundle()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            // unticked, then shown ticked again when the added games rebuild the list: kept
            s.Do("toggle \"Astro Chase\" off");
            AddZips(s, "delta.zip", "hydra.zip", "ion.zip");
            s.Do("click AddGamesButton", "toggle \"Bumper Cars\" off");
            Sync(s, 5);
            Assert.NotNull(Saved(s, 1));
            Assert.Contains("Game list has been synced!", s.Show("GamesInfoPanel"));
            string shown = s.Show("InstalledView");
            Assert.Contains("Ion Storm", shown);
            Assert.DoesNotContain("Bumper", shown);

            string log = s.Output;
            int erase = log.IndexOf("erase 2,1 -> Erased 2"), save = log.IndexOf("save 4,2 ->"), close = log.IndexOf("spi-close -> OK");
            Assert.True(erase >= 0 && erase < save && save < close, "erase, saves, spi-close in order");
            Assert.Null(Saved(s, 2));

            // roms (one by its other name), the filler bin and 64K of zero pad: two blocks
            byte[] delta = ZipEntry("delta.zip", "dw-1.bin").Concat(ZipEntry("delta.zip", "delta.2"))
                .Concat(Served("dtfill.bin")).Concat(new byte[65536]).ToArray();
            Store.Entry e = Saved(s, 4);
            Assert.Equal(2, e.Size);
            Assert.Equal(delta, e.Data.Take(delta.Length).ToArray());

            // the two lanes, then the dedup map built from them
            e = Saved(s, 10);
            Assert.Equal(3, e.Size);
            Assert.Equal(ZipEntry("hydra.zip", "hydra.0").Concat(ZipEntry("hydra.zip", "hydra.1")), e.Data.Take(65536));

            // packed, padded to whole sectors
            byte[] ion = ZipEntry("ion.zip", "ion.1").Concat(ZipEntry("ion.zip", "ion.2"))
                .Concat(Served("dtfill.bin")).ToArray();
            e = Saved(s, 11);
            Assert.Equal(1, e.Size);
            Assert.Equal(PackLZ.PadToSectors(PackLZ2.Compress(1, ion, 4096)), e.Data.Take(65536));
        }
    }

    [Fact]
    public void AGameWhoseBundleCannotBePreparedIsNamedAndNotSaved()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            string filler = Path.Combine(s.Data, "dtfill.bin");
            Assert.True(EngineHost.RunUntil(() => File.Exists(filler), 10f));
            File.Delete(filler);
            AddZips(s, "delta.zip", "hydra.zip");
            s.Do("click AddGamesButton");
            Sync(s, 4);
            Assert.Contains("Not installed (files could not be prepared): Delta Wing", s.Show("GamesInfoPanel"));
            Assert.Null(Saved(s, 4));
            Assert.NotNull(Saved(s, 10));
        }
    }

    [Fact]
    public void SyncMeasuresWhatRemovalsReleaseWithCatWhenSpaceIsShort()
    {
        using (Stage s = new Stage())
        {
            Install(s, 12, 105);   // 1 block free; its manifest gives no size
            s.Connect(2);
            AddZips(s, "hydra.zip");   // 3 blocks

            // removing a 1-block game does not make room: nothing is erased or saved
            s.Do("toggle \"Bumper Cars\" off", "click GamesSync");
            Assert.True(EngineHost.RunUntil(() => !s.Show("SpaceErrorPanel").Contains("(hidden)"), 10f));
            Assert.Contains("board tcp: cat", s.Output);
            Assert.DoesNotContain("erase", s.Output);
            Assert.NotNull(Saved(s, 2));

            // removing the 105-block game does, by its size in cat's report
            s.Do("click SpaceErrorOK", "toggle \"Bumper Cars\" on", "toggle Jumper off");
            Sync(s, 4);
            Assert.Null(Saved(s, 12));
            Assert.Equal(3, Saved(s, 10).Size);
            Assert.NotNull(Saved(s, 2));
        }
    }

    [Fact]
    public void RemovingEveryGameFormatsUnlessHomebrewIsInstalled()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            s.Do("click ViewPanel/UncheckAll");
            Assert.Contains("SegmentRemove: [03]", s.Show("InstalledView"));
            Sync(s, 0);
            Assert.Contains("format 0 -> Formatted", s.Output);
            lock (s.Board.State) Assert.All(s.Board.State.Files, f => Assert.True(Store.IsCore(f.Id)));
        }
        using (Stage s = new Stage())
        {
            Install(s, 186, 1);
            s.Connect(2);
            s.Do("click ViewPanel/UncheckAll");
            Sync(s, 0);
            Assert.DoesNotContain("format", s.Output);
            Assert.Contains("erase 3,1 -> Erased 3", s.Output);
            Assert.NotNull(Saved(s, 186));
        }
    }

    [Fact]
    public void AddedRowsReorderAndRemoveAndSyncInTheirOrder()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            AddZips(s, "delta.zip", "hydra.zip", "ion.zip");
            s.Do("click AddGamesButton");
            // Ion to the top (a third move up stays there), Delta down past Hydra, then removed;
            // the last row does not move down
            s.Do("click \"Ion Storm#1\"", "click AddedPrefab(Clone)/SortUpButton", "click AddedPrefab(Clone)/SortUpButton",
                "click AddedPrefab(Clone)/SortUpButton", "click \"Delta Wing#1\"", "click AddedPrefab(Clone)/SortDownButton");
            string shown = s.Show("InstalledView");
            Assert.True(shown.IndexOf("Cavern Run") < shown.IndexOf("Ion Storm") && shown.IndexOf("Ion Storm") < shown.IndexOf("Hydra")
                && shown.IndexOf("Hydra") < shown.IndexOf("Delta Wing"), shown);
            s.Do("click AddedPrefab(Clone)/RemoveButton", "click Hydra#1", "click AddedPrefab(Clone)/SortDownButton");
            shown = s.Show("InstalledView");
            Assert.DoesNotContain("Delta", shown);
            Assert.Contains("SegmentAdd: [02]", shown);
            Assert.True(shown.IndexOf("Ion Storm") < shown.IndexOf("Hydra"), shown);

            Sync(s, 5);
            Assert.True(s.Output.IndexOf("save 11,1 ->") < s.Output.IndexOf("save 10,3 ->"));
            Assert.Null(Saved(s, 4));
        }
    }

    [Fact]
    public void ARemixDownloadsToThePickedFile()
    {
        using (Stage s = new Stage())
        {
            string file = Path.Combine(s.Data, "mine.zip");
            // the page is usable once the filler bins are in
            Assert.True(EngineHost.RunUntil(() => Scene.Games.elements[1].GetComponent<CanvasGroup>().interactable, 10f));
            s.Do("click GamesRemix", "click astro_remix.zip", "pick " + file);
            byte[] served = Served("astro_remix.zip");
            Assert.True(EngineHost.RunUntil(() => File.Exists(file) && new FileInfo(file).Length == served.Length, 10f));
            Assert.Equal(served, File.ReadAllBytes(file));
        }
    }
}
