// Jobs of the updates (shared/JOBS.md 1, 8-14 and 16's testfat), through the example's scene, the
// update server stand-in and the board stand-in.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class UpdateJobTests
{
    /// <summary>
    /// Regex.Escape makes the part match as literal text, so "[x]" counts checked boxes rather than
    /// acting as a character class that matches every "x". Matches do not overlap, so "aa" in "aaa"
    /// counts once.
    /// </summary>
    static int Count(string text, string part)
    {
        return Regex.Matches(text, Regex.Escape(part)).Count;
    }

    static byte[] Image(Stage s, string name)
    {
        lock (s.Board.State)
            return s.Board.State.Images.ContainsKey(name) ? s.Board.State.Images[name] : null;
    }

    /// <summary>
    /// This gives null when the board has no slot with that id, and the slot's data otherwise.
    /// </summary>
    static byte[] Saved(Stage s, int id)
    {
        lock (s.Board.State)
            return s.Board.State.Find(id)?.Data;
    }

    /// <summary>
    /// No Connect call is made here, so everything checked comes from the download and the scene
    /// alone.
    /// </summary>
    [Fact]
    public void StartLoadsTheUpdateFilesAndFillsCardsOptionsNotesAndLists()
    {
        using (Stage s = new Stage())
        {
            Assert.True(s.Until("Firmware files downloaded."));
            // 12800 bytes, not a multiple of the 8 KB read: its published CRC-16 still matches
            Assert.DoesNotContain("Failed CRC", s.Output);
            Assert.True(File.Exists(Path.Combine(s.Data, "sys_data.bin")));
            Assert.Contains("FirmTitle: FIRMWARE", s.Show("FirmInfo"));
            Assert.Contains("BiosTitle: BIOS", s.Show("BiosInfo"));
            string notes = s.Show("NotesPanel");
            Assert.Contains("Firmware 42: new cores and menus.", notes);
            Assert.Contains("Faster menu loading.", notes);
            string options = s.Show("OptionsPanel");
            // Six option rows, one per core; the testfat test below counts "of 6 cores" as well.
            Assert.Equal(6, Count(options, "OptionsPrefab(Clone): ["));
            Assert.Contains("Sports (3 games)", options);
            Assert.Contains("Astro Chase", s.Show("GameList"));
            Assert.NotEqual(0, Count(s.Show("RemixList"), ":"));
            // no board: the profile shows the no-id text; no scores read, no rows
            string error;
            // The id text is read straight from the TMP_Text component rather than through Show;
            // the error string is not checked.
            Assert.Equal(BKResources.HSSBitKitID, Scene.Find("IdText", out error).GetComponent<TMPro.TMP_Text>().text);
            Assert.DoesNotContain("ScorePrefab(Clone)", s.Show("UploaderView"));
            // the recovery core is fetched after the files
            Assert.True(EngineHost.RunUntil(() => Directory.GetFiles(s.Data, "*_MIN.bin").Length == 1, 10f));
        }
    }

    /// <summary>
    /// This test installs first with the wizard on, then again with the wizard on, then once with
    /// the wizard off.
    /// </summary>
    [Fact]
    public void FirmwareUpdateInstallsTheChosenCoresThenSkipsWhatTheBoardHolds()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            Assert.Contains("New firmware update (42) is available.", s.Show("FirmInfo"));
            s.Do("click UpdatesButton", "choose InstallFilter 1", "click OptionsButton");
            string options = s.Show("OptionsPanel");
            // vertical filter: horizontal-only cores hidden, game counts of the vertical games
            Assert.DoesNotContain("Racing", options);
            Assert.Contains("Classics (4 games)", options);
            // With the vertical filter, 4 cores start checked; testfat v later reports the same "4
            // of 6".
            Assert.Equal(4, Count(options, "[x]"));
            s.Do("click OptionsPanel/Panel/UncheckAll");
            // UncheckAll clears every box, but Cancel must discard that edit, so reopening shows
            // the 4 again.
            Assert.Equal(0, Count(s.Show("OptionsPanel"), "[x]"));
            s.Do("click OptionsCancel", "click OptionsButton");
            Assert.Equal(4, Count(s.Show("OptionsPanel"), "[x]"));
            s.Do("click OptionsPanel/Panel/UncheckAll", "click OptionsPanel/Panel/CheckAll");
            Assert.Equal(4, Count(s.Show("OptionsPanel"), "[x]"));
            // When the panel closes, only Maze is checked, so the install below sends just that
            // choice plus the fixed files.
            s.Do("click OptionsPanel/Panel/UncheckAll", "toggle \"Maze (3 games)\" on", "click OptionsClose");

            s.Do("click FirmButton");
            Assert.True(s.Until("Update finished.", 60f));
            Assert.Contains("Firmware update installed.", s.Show("UpdateInfoPanel"));
            // Slot 225 gets 36 blocks of 128 bytes (4608 bytes). Assert.Empty fails on null, so
            // slot 224 must exist on the board but hold no data.
            Assert.Equal(36 * 128, Saved(s, 225).Length);
            Assert.Empty(Saved(s, 224));
            // 99 blocks in 256-byte packets, then EOT; the cmd with no size sends 512 blocks
            Assert.Equal(100 * 128, Image(s, "fpga 2").Length);
            // 512 × 128 = 65536 bytes.
            Assert.Equal(512 * 128, Image(s, "grx 2").Length);
            lock (s.Board.State)
                Assert.Equal("42", s.Board.State.Prefs["pkg"]);
            Assert.Contains("Firmware is up to date.", s.Show("FirmInfo"));

            // wizard on (the default): every file whose CRC the board holds is skipped
            s.Do("click UpdateInfoOK", "click FirmButton");
            // Output has not been re-marked since the Stage began, so the first run's "Update
            // finished." is still there; the count has to reach 2.
            Assert.True(s.UntilCount("Update finished.", 2, 30f));
            // Seven files are skipped on this second run, because the board already holds a
            // matching CRC for each.
            Assert.Equal(7, Count(s.Output, "Skipping file - CRC Match"));

            // wizard off: every file sent again, with no CRC asked first
            s.Do("click UpdateInfoOK", "click WizardButton", "click FirmButton");
            // The wizard-off run is the third install, but its update-data is awaited as the
            // second one.
            Assert.True(s.UntilCount("CMD: update-data", 2));
            // The count stays at 2 across all three runs, because the wizard-off run asks no CRC.
            Assert.Equal(2, Count(s.Output, "CMD: get-pref sys_data"));
        }
    }

    [Fact]
    public void BiosUpdateInstallsAndTheBoardDisconnects()
    {
        // a locale whose decimal separator is a comma reads the board's "10.0" all the same
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Setting DefaultThreadCurrentCulture as well covers threads started after this point, not
        // only the test thread.
        CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The board reports bios 10, which is older than the served bios, so an update is
            // offered.
            using (Stage s = new Stage(bios: 10))
            {
                Assert.Contains("BiosVersion: 10", s.Connect(2).Show("BiosInfo"));
                s.Do("click UpdatesButton", "click BiosButton");
                Assert.True(s.Until("Update finished."));
                Assert.Contains("Bios update installed.", s.Show("UpdateInfoPanel"));
                // the board takes the file once the EOT stands alone
                Assert.True(s.Until("update-bios -> 11264 bytes received"));
                // 88 × 128 = 11264, the byte count the board reported.
                Assert.Equal(88 * 128, Image(s, "bios").Length);
                Assert.True(s.Until("Connection Failed"));
                s.Do("wait 0.5");
                Assert.Contains("MainConnectButton: " + BKResources.ComConnect, s.Show("MainConnectButton"));
                Assert.DoesNotContain("Exception", s.Output);

                // after a restart the board runs the bios it received
                EngineHost.Clear();
                Scene.Build();
                s.Do("wait 1", "click MainConnectButton", "wait 0.5", "click WifiOK");
                Assert.True(s.Until("CMD: get-fat2"));
                // Output still holds the first session's lines, so earlier occurrences count
                // toward the 3.
                Assert.True(s.UntilCount("Install filter from the FAT", 3));
                string info = s.Show("BiosInfo");
                Assert.Contains("BiosVersion: 14", info);
                Assert.Contains("Bios is up to date.", info);

                // an upload that stalls (its file gone) ends as an error, not as installed
                File.Delete(Path.Combine(s.Data, "bios.bin"));
                // With bios.bin deleted, the upload has nothing to send, and the test expects it
                // to end as an error.
                s.Do("click UpdatesButton", "click BiosButton");
                Assert.True(s.Until("Upload error - Update aborted.", 60f));
                Assert.Contains("Error uploading data.", s.Show("ErrorPanel"));
            }
        }
        finally
        {
            // The culture is restored in finally so that later tests are not parsed with a comma
            // decimal separator.
            CultureInfo.CurrentCulture = culture;
            // Null puts back the runtime default for new threads.
            CultureInfo.DefaultThreadCurrentCulture = null;
        }
    }

    [Fact]
    public void RepairsSendOnlyTheGroupTheSlotOrTheRecoveryCore()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            // Repair3 covers the fpga group: both fpga images go out, and no core image is sent.
            s.Do("click UpdatesButton", "click Repair3");
            Assert.True(s.Until("Update finished."));
            Assert.Contains("CMD: update-fpga 1", s.Output);
            Assert.Contains("CMD: update-fpga 2", s.Output);
            Assert.DoesNotContain("CMD: update-core", s.Output);
            Assert.Null(Image(s, "core"));
            Assert.Equal(100 * 128, Image(s, "fpga 1").Length);

            s.Do("click Repair226");
            Assert.True(s.UntilCount("Update finished.", 2));
            // Only slot 226 is written; slot 225 is not saved again.
            Assert.Equal(36 * 128, Saved(s, 226).Length);
            Assert.DoesNotContain("CMD: save 225", s.Output);

            s.Do("click RepairRecovery");
            Assert.True(s.Until("Recovery core installed.", 60f));
            // The recovery core goes to slot 239: 5124 × 128 = 655872 bytes.
            Assert.Equal(5124 * 128, Saved(s, 239).Length);
        }
    }

    [Fact]
    public void LocalRepairUploadsAPickedBinAndRefusesAWrongSize()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            // This sample is 5000 bytes, while an fpga_a file is 12800 bytes, so the app refuses
            // it before sending anything.
            s.Do("click UpdatesButton", "click RepairLocal3", "pick " + Path.Combine(Stage.Samples, "wrong_size.bin"));
            Assert.True(s.Until("wrong_size.bin is 5000 bytes"));
            s.Do("wait 0.5");
            Assert.Contains("not a fpga_a file (12800 bytes)", s.Show("UpdateInfoPanel"));
            // Nothing reaches the board after the refusal.
            Assert.Null(Image(s, "fpga 1"));

            s.Do("click UpdateInfoOK", "click RepairLocal3", "pick " + Path.Combine(Stage.Samples, "fpga_a.bin"));
            Assert.True(s.Until("Update finished."));
            // The picked file arrives byte for byte, with no padding, since 12800 is exactly 100
            // blocks.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Stage.Samples, "fpga_a.bin")), Image(s, "fpga 1"));
            // the rest of the group from the downloaded files (99 blocks, sent as 100)
            Assert.Equal(File.ReadAllBytes(Path.Combine(s.Data, "fpga_b.bin")).Concat(new byte[128]), Image(s, "fpga 2"));

            // a cancelled pick sends nothing
            s.Do("click RepairLocal3", "pick", "wait 1");
            // The count stays at 1: the cancelled pick adds no second "Update finished.".
            Assert.Equal(1, Count(s.Output, "Update finished."));
        }
    }

    [Fact]
    public void RefreshReloadsTheScriptWithoutDoublingTheCores()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            s.Do("click UpdatesButton", "click RefreshButton", "wait 1");
            // After the refresh, the counts must equal those after start; more rows would mean the
            // script's cores were added twice.
            Assert.Equal(6, Count(s.Show("OptionsPanel"), "OptionsPrefab(Clone): ["));
            Assert.Contains("Faster menu loading.", s.Show("NotesPanel"));
            // FirmInfoList shows three Text rows.
            Assert.Equal(3, Count(s.Show("FirmInfoList"), "Text:"));
            Assert.Contains("New firmware update (42) is available.", s.Show("FirmInfo"));
        }
    }

    [Fact]
    public void BetaSourceLoadsItsOwnScriptAndFilesApart()
    {
        using (Stage s = new Stage())
        {
            Assert.True(s.Until("Firmware files downloaded."));
            // the key check stays in force: the beta source is entered behind it
            Scene.Bios.SetBetaUpdate(true);
            Assert.True(s.UntilCount("Firmware files downloaded.", 2));
            // Beta files go to a beta folder under the data folder, apart from the main downloads.
            Assert.True(File.Exists(Path.Combine(s.Data, "beta", "sys_core.bin")));
            Assert.True(Scene.Bios.betaLabel.activeSelf);
            Assert.Contains("Beta 43", s.Show("NotesPanel"));
            // The beta script defines its own 2 cores instead of the main script's 6.
            Assert.Equal(2, Count(s.Show("OptionsPanel"), "OptionsPrefab(Clone): ["));

            s.Connect(2);
            Assert.Contains("New firmware update (43) is available.", s.Show("FirmInfo"));
            s.Do("click UpdatesButton", "click Repair4");
            Assert.True(s.Until("Update finished."));
            Assert.Equal(File.ReadAllBytes(Path.Combine(s.Data, "beta", "grx01.bin")), Image(s, "grx 1"));
            // This check shows the beta and main grx01 files differ, so the line above proves the
            // beta copy was the one sent.
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(s.Data, "grx01.bin")), Image(s, "grx 1"));

            Scene.Bios.SetBetaUpdate(false);
            s.Do("wait 1");
            Assert.False(Scene.Bios.betaLabel.activeSelf);
            Assert.Contains("Faster menu loading.", s.Show("NotesPanel"));
            // Turning beta off brings back the main notes and all six cores.
            Assert.Equal(6, Count(s.Show("OptionsPanel"), "OptionsPrefab(Clone): ["));
        }
    }

    [Fact]
    public void AFailedDownloadIsRetriedOnceThenDisablesTheButtons()
    {
        // Reading Stage.Root runs Stage's static constructor first, so the served tree is already
        // written when the file is moved.
        string served = Path.Combine(Stage.Root, "www", "bkm", "updates", "K9", "files", "fpga_b.bin");
        // The server is shared by the whole run, so moving a served file away makes it answer 404
        // for that file.
        File.Move(served, served + ".away");
        try
        {
            using (Stage s = new Stage())
            {
                Assert.True(s.Until("Firmware download failed for 1 files."));
                // Two 404s mean the first try plus exactly one retry.
                Assert.Equal(2, Count(s.Output, "Error: HTTP/1.1 404"));
                Assert.DoesNotContain("Firmware files downloaded.", s.Output);
                // After the failed download, both install buttons stay disabled.
                Assert.False(Scene.Bios.firmButton.interactable);
                Assert.False(Scene.Bios.biosButton.interactable);
            }
        }
        finally
        {
            // The file is moved back in finally, so later tests can still download it.
            File.Move(served + ".away", served);
        }
    }

    [Fact]
    public void TestFatShowsThePlanAndTheScriptWithoutABoard()
    {
        using (Stage s = new Stage())
        {
            Assert.True(s.Until("Firmware files downloaded."));
            // An argument other than h, v or hv only prints the usage text.
            s.Do("/testfat x");
            Assert.Contains("testfat: h, v or hv", s.Output);

            s.Do("/testfat h");
            Assert.Contains("Install filter from the FAT (horizontal games): Horizontal", s.Output);
            s.Do("click UpdatesButton", "click FirmButton");
            // Test mode builds the plan against the filter without a board: 4 of the 6 cores match
            // horizontal.
            Assert.Contains("Test mode: Horizontal\n    4 of 6 cores would install.", s.Show("UpdateInfoPanel"));
            Assert.Contains("Test update script 42 (Horizontal, wizard on", s.Output);
            // The horizontal plan saves core 227 and leaves out 225.
            Assert.Contains(": save 227,1   <- core227 core227.bin, size 36", s.Output);
            Assert.DoesNotContain(": save 225,1   <-", s.Output);
            // No CMD line appears, because test mode sends nothing to a board.
            Assert.DoesNotContain("CMD:", s.Output);

            s.Do("click UpdateInfoOK", "/testfat v", "click FirmButton");
            Assert.Contains("Test mode: Vertical\n    4 of 6 cores would install.", s.Show("UpdateInfoPanel"));

            s.Do("click UpdateInfoOK", "/testfat hv", "click FirmButton");
            // hv, the full install, counts all 6 cores.
            Assert.Contains("Test mode: Full Install\n    6 of 6 cores would install.", s.Show("UpdateInfoPanel"));
            Assert.DoesNotContain("CMD:", s.Output);
        }
    }
}
