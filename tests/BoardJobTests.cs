// Jobs on a linked board (shared/JOBS.md 15-17): high scores, the console, debug read and trace.
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class BoardJobTests
{
    /// <summary>Types a console line, once the last command has its reply, and waits for a new reply holding the text.</summary>
    static bool Reply(Stage s, string line, string text)
    {
        BiosManager bios = Scene.Bios;
        EngineHost.RunUntil(() => !bios.isBiosRequest && !bios.isUpdateRequest && !bios.isDownloadRequest, 10f);
        int seen = s.Output.Split(text).Length;
        s.Do(line);
        return EngineHost.RunUntil(() => s.Output.Split(text).Length > seen, 10f);
    }

    [Fact]
    public void HighScoresAreReadIntoTheUploaderView()
    {
        using (Stage s = new Stage())
        {
            // the highest id, whose alt-ROM entry ends the manifest
            lock (s.Board.State)
            {
                s.Board.State.Hss[13 * 256] = 14;
                s.Board.State.Hss[13 * 256 + 2] = 0x55;
            }
            s.Connect(2);
            s.Do("click ScoresButton", "click ReadScores");
            Assert.True(s.Until("Bumper Cars [2] = 87650"));
            Assert.True(s.Until("Giant Robo [13] = 55000"));
            s.Do("wait 0.3");
            string view = s.Show("UploaderView");
            Assert.DoesNotContain("(inactive)", view);
            Assert.Contains("Title: Astro Chase\n  Score: 123450", view);
            Assert.Contains("Title: Bumper Cars\n  Score: 87650", view);
            Assert.Contains("IdText: 1200", view);
            string xml = Scene.BK.apiManager.GetComponent<APIManager>().XmlScores.OuterXml;
            Assert.Contains(">123450<", xml);

            // the sample scores replace them
            s.Do("click UploaderBack", "click ScoresButton", "click TestScores", "wait 0.2");
            view = s.Show("UploaderView");
            Assert.Contains("Score: 234000", view);
            Assert.Contains("Score: 1980540", view);
            Assert.DoesNotContain("Astro Chase", view);

            // the sample scores with no manifest loaded
            string manifest = Path.Combine(Stage.Root, "www", "bkm", "updates", "K9", "manifest.xml");
            EngineHost.Clear();
            File.Move(manifest, manifest + ".off");
            try { Scene.Build(); } finally { File.Move(manifest + ".off", manifest); }
            s.Do("click ScoresButton", "click TestScores", "wait 0.2");
            Assert.Contains("Score: 234000", s.Show("UploaderView"));
        }
    }

    [Fact]
    public void ConsoleCommandsReachTheBoard()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            s.Do("/path");
            Assert.Contains("Temp Path: " + s.Data, s.Output);
            // only modes 1 to 3 are taken
            s.Do("/speed 1", "/speed 4");
            Assert.Contains("Stream speed = SOH1\n", s.Output);
            Assert.DoesNotContain("Stream speed = SOH4", s.Output);

            Assert.True(Reply(s, "/cmd vn", "Bios 14.0-standin]"));
            // a pref read is a text reply, not a download
            Assert.True(Reply(s, "/cmd get-pref cex", "[1200]"));
            Assert.True(Reply(s, "/cmd get-page 1", "00: 02 01 23 45 00 98 76 00 50 00"));
            Assert.Contains("F0: 00", s.Output);

            // get-sector: a save dialog, then the sector in the picked file; cancelled, nothing is asked
            string sector = Path.Combine(s.Data, "sector47.bin");
            lock (s.Board.State)
                s.Board.State.Sectors[47][65535] = 0x5a;
            s.Do("/cmd get-sector 47", "pick");
            Assert.DoesNotContain("CMD: get-sector", s.Output);
            s.Do("/cmd get-sector 47", "pick " + sector);
            Assert.True(EngineHost.RunUntil(() => File.Exists(sector) && new FileInfo(sector).Length == 65536, 10f));
            Assert.Equal(s.Board.State.Sectors[47], File.ReadAllBytes(sector));

            // save: a picked file uploaded as game 200, one block, then in the board's file table
            byte[] game = new byte[65536];
            new System.Random(200).NextBytes(game);
            string file = Path.Combine(s.Data, "game200.bin");
            File.WriteAllBytes(file, game);
            s.Do("wait 0.5", "/cmd save 200,1", "pick " + file);
            Assert.True(EngineHost.RunUntil(() => { lock (s.Board.State) return s.Board.State.Find(200) != null; }, 15f));
            Assert.Equal(game, s.Board.State.Find(200).Data);
            Assert.Equal(1, s.Board.State.Find(200).Size);
            Assert.True(Reply(s, "/cmd cat", "ID: C8, TYPE: g, SIZE: 01"));
        }
    }

    [Fact]
    public void DebugReadAndTraceSavedToAPickedFile()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            byte[] page = (byte[])s.Board.State.Trace.Clone();
            int pc = s.Board.State.Pc;
            s.Do("click UpdatesButton", "click ReadDebug");
            Assert.True(s.Until("CMD: gr", 5f));
            s.Do("wait 0.3");
            string view = s.Show("DebugView");
            Assert.Contains("DebugText: 00: " + BitConverter.ToString(page, 0, 16).Replace('-', ' '), view);
            Assert.Contains("PCText: PC $" + pc.ToString("X4"), view);

            // a trace armed at a typed PC: polled until it stops, ten pages read and saved
            string trace = Path.Combine(s.Data, "trace.bin");
            s.Do("type TraceInput 1A2B", "click StartTrace");
            Assert.Contains("TraceStatusText: ARMED $1A2B", s.Show("DebugView"));
            DebugManager debug = Scene.Bios.debugManager.GetComponent<DebugManager>();
            Assert.True(EngineHost.RunUntil(() => debug.traceStatusText.text == "RECORDING $1A2B", 5f));
            s.Do("pick " + trace);
            Assert.True(s.Until("Trace saved: " + trace + " (2550 bytes)", 5f));
            byte[] saved = File.ReadAllBytes(trace);
            Assert.Equal(new byte[] { 0x2b, 0x1a }, new[] { saved[0], saved[1] });
            Assert.Equal(s.Board.State.Trace, saved);
            Assert.DoesNotContain("TraceStatusText", s.Show("DebugView"));

            // no PC typed: the buffer is read as it is, nothing armed
            File.Delete(trace);
            s.Do("type TraceInput", "click StartTrace", "pick " + trace);
            Assert.True(s.Until("Trace saved: " + trace, 5f));
            Assert.Equal(s.Board.State.Trace, File.ReadAllBytes(trace));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(s.Output, "CMD: trace \\d"));
        }
    }
}
