// Homebrew jobs (shared/JOBS.md 23-27), through the example's scene, the update tree and the board stand-in.
using System;
using System.IO;
using System.Linq;
using BoardStandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HomebrewJobTests
{
    // Connects over WiFi and opens the homebrew page.
    static Stage Open(Stage s)
    {
        s.Connect(2);
        s.Do("click GamesButton", "click GamesHomebrew", "wait 0.3");
        return s;
    }

    static void Add(Stage s, string zip)
    {
        s.Do("click HomebrewZip", "pick " + Path.Combine(Stage.Samples, zip), "wait 0.3");
    }

    // The message of the shared info panel once it shows; it is closed again.
    static string Info(Stage s, float seconds = 20f)
    {
        GameObject panel = Scene.Games.infoPanel;
        EngineHost.RunUntil(() => !panel.GetComponent<Animator>().GetBool("isHidden"), seconds);
        string text = panel.GetComponentInChildren<TMP_Text>().text;
        s.Do("click GamesInfoOK", "wait 0.1");
        return text;
    }

    static string Sync(Stage s)
    {
        s.Do("click HomebrewSync");
        return Info(s);
    }

    static byte[] Block(Stage s, int slot)
    {
        return s.Board.State.Sectors[47].AsSpan(Homebrew.ScreenOffset(slot), 8192).ToArray();
    }

    // Picture n of the served grx files, as the base game's default picture.
    static byte[] GrxPicture(string file, int n)
    {
        return File.ReadAllBytes(Path.Combine(Stage.Root, "www", "bkm", "updates", "K9", "files", file))
            .AsSpan((n % 8) * 8192, 8192).ToArray();
    }

    // The sample picture as a block shows it: black above, a red bar on the left, the white box
    // in the middle (its colours seen through the block's palette).
    static void ShowsSamplePicture(byte[] block, bool horizontal)
    {
        byte[] palette;
        byte[] seen = GrxCodec.Decode(block, horizontal, out palette);
        Func<int, int, Color32> at = (x, y) => GrxCodec.ToColor(palette[seen[y * 144 + x]]);
        Assert.Equal(new Color32(0, 0, 0, 255), at(72, 4));
        Assert.Equal(new Color32(255, 0, 0, 255), at(10, 56));
        Assert.Equal(new Color32(255, 255, 255, 255), at(72, 56));
    }

    [Fact]
    public void SyncWritesPacksNamesAndPicturesAndKeepsThemAcrossAReconnect()
    {
        using (Stage s = Open(new Stage()))
        {
            Assert.Contains("No homebrew installed.", s.Show("HomebrewPage"));
            Add(s, "space_hack.zip");
            Add(s, "space_hack.zip");
            s.Do("click HomebrewList/ScreenshotButton#1", "click PictureChoose", "pick " + Path.Combine(Stage.Samples, "picture.png"),
                "wait 0.3", "click PictureOK");
            Assert.Equal("Homebrew list has been synced!", Sync(s));

            Store board = s.Board.State;
            byte[] hack = UpdatesStandIn.Tree.Bytes("hack.1", 4096);
            foreach (int id in new[] { 186, 187 })
            {
                Assert.Equal(1, board.Find(id).Size);
                Assert.Equal(65536, board.Find(id).Data.Length);
                Assert.Equal(hack, board.Find(id).Data.Take(4096));
            }
            Assert.Equal("12-SPACE HACK", board.GetPref("kb1"));
            Assert.Equal("12-SPACE HACK", board.GetPref("kb2"));
            ShowsSamplePicture(Block(s, 0), true);
            // no picture chosen: the base game's (id 12) from the published grx02
            Assert.Equal(GrxPicture("grx02.bin", 12), Block(s, 1));

            s.Do("click HomebrewBack", "click MainConnectButton", "wait 1");
            s.Connect(2);
            s.Do("click GamesButton", "click GamesHomebrew", "wait 0.3");
            string page = s.Show("HomebrewList");
            Assert.Contains("Slot: 186", page);
            Assert.Contains("Slot: 187", page);
            Assert.Equal(2, page.Split("SPACE HACK").Length - 1);
            Assert.Contains("(2)", s.Show("HomebrewCount"));
            // the store kept the picture's source: turning re-encodes it for the other orientation
            s.Do("click HomebrewList/OrientButton#1");
            Assert.Equal("Homebrew list has been synced!", Sync(s));
            Assert.Equal("12-SPACE HACK@", board.GetPref("kb1"));
            ShowsSamplePicture(Block(s, 0), false);

            // the board drops the link during an upload: the sync ends as failed
            Add(s, "space_hack.zip");
            s.Do("click HomebrewSync");
            Assert.True(s.UntilCount("CMD: save", 3));
            s.Board.Stop();
            Assert.Equal("Homebrew sync failed. Check the connection and try again.", Info(s));
        }
    }

    // A slot the board holds: in its file table, and its record in this app's store for board cex.
    static void Installed(Stage s, int slot, string cex, string title)
    {
        s.Board.State.Files.Add(new Store.Entry { Id = Homebrew.SlotId(slot), Size = 1, Data = new byte[0] });
        if (title == null)
            return;
        Homebrew.LocalCopy copy = Homebrew.LoadLocal(cex);
        copy.slots[slot] = new Homebrew.LocalSlot { title = title, baseId = 12, blocks = 1 };
        Homebrew.SaveLocal(cex, copy);
    }

    static TMP_Text Row(string part, int n)
    {
        string error;
        return Scene.Find("HomebrewList/" + part + "#" + n, out error).GetComponent<TMP_Text>();
    }

    [Fact]
    public void SlotsAreReadFromTheFatWithThisBoardsLocalRecords()
    {
        using (Stage s = new Stage())
        {
            Installed(s, 0, "1200", "FIRST");
            Installed(s, 2, null, null);
            // another board's record of slot 2 is not this board's
            Homebrew.LocalCopy other = Homebrew.LoadLocal("5555");
            other.slots[2] = new Homebrew.LocalSlot { title = "OTHER", baseId = 12, blocks = 1 };
            Homebrew.SaveLocal("5555", other);
            Open(s);
            Assert.Equal("FIRST  <size=70%><color=#B0B0B0>(Jumper)</color></size>", Row("Title", 1).text);
            Assert.Equal("186", Row("Slot", 1).text);
            Assert.Equal("HOMEBREW 3", Row("Title", 2).text);
            Assert.Equal("188", Row("Slot", 2).text);
            Assert.Equal(Color.white, Row("Title", 2).color);
            Assert.Contains("(2)", s.Show("HomebrewCount"));
        }
    }

    [Fact]
    public void AddFromZipFindsTheBaseAndRefusesTooLargeOrNoBase()
    {
        using (Stage s = Open(new Stage()))
        {
            Add(s, "big_hack.zip");
            Assert.Equal("This game is larger than a game slot (48 sectors).", Info(s));
            Add(s, "no_base.zip");
            Assert.Equal("No matching romset(s) found.", Info(s));
            Assert.Contains("No homebrew installed.", s.Show("HomebrewPage"));
            Add(s, "space_hack.zip");
            string list = s.Show("HomebrewList");
            Assert.Contains("Title: SPACE HACK  <size=70%><color=#B0B0B0>(Jumper)</color></size>", list);
            Assert.Contains("Slot: 186", list);
            // not on the board yet: green, nothing counted as installed, sync offered
            Assert.Equal(Color.green, Row("Title", 1).color);
            Assert.Contains("(0)", s.Show("HomebrewCount"));
            Assert.True(Scene.Homebrew.syncButton.GetComponent<Button>().interactable);
        }
    }

    [Fact]
    public void RenameTurnMoveDropAndKeepChangeWhatSyncWrites()
    {
        using (Stage s = new Stage())
        {
            Installed(s, 0, "1200", "OLD");
            Installed(s, 1, "1200", "NAMED");
            Open(s);
            Add(s, "space_hack.zip");
            Add(s, "space_hack.zip");
            // an empty name is refused and the dialog stays open
            s.Do("click HomebrewList/Title#4", "type NameInput !!", "click NameOK");
            Assert.Contains("Letters, digits, space . - + only", s.Show("NamePanel"));
            s.Do("type NameInput last one", "click NameOK", "click HomebrewList/SortUpButton#4");
            Assert.StartsWith("LAST ONE", Row("Title", 3).text);
            Assert.Equal("188", Row("Slot", 3).text);
            s.Do("click HomebrewList/OrientButton#3");
            Assert.Equal("V", Row("OrientButton/Label", 3).text);
            // dropping an installed slot keeps it as a pending removal; ticking it again undoes that
            s.Do("toggle HomebrewList/Keep#1 off");
            Assert.Equal(Color.red, Row("Title", 1).color);
            s.Do("toggle HomebrewList/Keep#1 on", "toggle HomebrewList/Keep#1 off");
            // dropping a new entry removes it outright
            s.Do("toggle HomebrewList/Keep#4 off");
            Assert.Equal(3, s.Show("HomebrewList").Split("Slot:").Length - 1);
            s.Do("click HomebrewList/Title#2", "type NameInput renamed", "click NameOK");
            Assert.Equal("Homebrew list has been synced!", Sync(s));

            Store board = s.Board.State;
            Assert.Null(board.Find(186));
            Assert.Equal("0", board.GetPref("kb1"));
            Assert.Equal("12-RENAMED", board.GetPref("kb2"));
            Assert.Equal("12-LAST ONE@", board.GetPref("kb3"));
            // a turned entry does not take the base game's picture, drawn the other way
            Assert.NotEqual(GrxPicture("grx02.bin", 12), Block(s, 2));
            Assert.NotNull(board.Find(188));
            Assert.Null(board.Find(189));
            Assert.Contains("(2)", s.Show("HomebrewCount"));
        }
    }

    [Fact]
    public void PicturesFromAJpgAndFromThePackedGrxOfTheBetaUpdate()
    {
        using (Stage s = new Stage())
        {
            // the beta update's grx01 is a "GD" packed file; the source is switched, no key made
            s.Until("Firmware files downloaded.", 10f);
            Scene.Bios.SetBetaUpdate(true);
            s.UntilCount("Firmware files downloaded.", 2, 10f);
            Assert.Equal("GD", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(s.Data, "beta", "grx01.bin")), 0, 2));
            Open(s);
            Add(s, "space_hack.zip");
            Add(s, "space_hack.zip");
            s.Do("click HomebrewList/ScreenshotButton#2", "click PictureChoose", "pick " + Path.Combine(Stage.Samples, "picture.jpg"), "wait 0.3");
            RawImage preview = Scene.Homebrew.previewImage.GetComponent<RawImage>();
            Assert.NotNull(preview.texture);
            s.Do("click PictureOK");
            s.Board.State.Sectors[47][Homebrew.ScreenOffset(5)] = 0x5a;
            Assert.Equal("Homebrew list has been synced!", Sync(s));
            // section 12 of the packed grx01 unpacks to the same picture the published grx02 holds plain
            Assert.Equal(GrxPicture("grx02.bin", 12), Block(s, 0));
            ShowsSamplePicture(Block(s, 1), true);
            // the rest of the sector is written back as it was read
            Assert.Equal(0x5a, s.Board.State.Sectors[47][Homebrew.ScreenOffset(5)]);
        }
    }

    [Fact]
    public void SyncRefusedWithoutItsPackOrForSpaceUnlessErasedSlotsReleaseEnough()
    {
        using (Stage s = new Stage())
        {
            Store board = s.Board.State;
            Installed(s, 0, "1200", "OLD");
            board.Find(186).Size = 2;
            board.Files.Add(new Store.Entry { Id = 100, Size = board.Blocks - board.Used(), Data = new byte[0] });
            Open(s);
            // a pack gone from the data folder: nothing is sent to the board
            Add(s, "space_hack.zip");
            foreach (string pack in Directory.GetFiles(Homebrew.Dir, "pack*.bin"))
                File.Delete(pack);
            Assert.Equal("Homebrew sync failed. Check the connection and try again.", Sync(s));
            Assert.DoesNotContain("CMD: free", s.Output.Substring(s.Output.LastIndexOf("click HomebrewSync")));
            s.Do("toggle HomebrewList/Keep#2 off");
            Add(s, "space_hack.zip");
            s.Do("click HomebrewSync");
            GameObject space = Scene.Games.spaceErrorPanel;
            Assert.True(EngineHost.RunUntil(() => !space.GetComponent<Animator>().GetBool("isHidden"), 10f));
            s.Do("click SpaceErrorOK", "wait 0.1");
            Assert.Null(board.Find(187));
            Assert.Equal("0", board.GetPref("kb2"));
            // the dropped slot's 2 blocks (cat) make room for the new one
            s.Do("toggle HomebrewList/Keep#1 off");
            Assert.Equal("Homebrew list has been synced!", Sync(s));
            Assert.Null(board.Find(186));
            Assert.Equal(65536, board.Find(187).Data.Length);
            Assert.Equal("12-SPACE HACK", board.GetPref("kb2"));
        }
    }

    [Fact]
    public void AnOlderBoardHasFourSlots()
    {
        using (Stage s = Open(new Stage(13)))
        {
            for (int i = 0; i < 4; i++)
                Add(s, "space_hack.zip");
            Assert.Equal("189", Row("Slot", 4).text);
            Assert.False(Scene.Homebrew.zipButton.GetComponent<Button>().interactable);
            Assert.Equal("Homebrew list has been synced!", Sync(s));
            Assert.NotNull(s.Board.State.Find(189));
            Assert.Contains("(4)", s.Show("HomebrewCount"));
        }
    }
}
