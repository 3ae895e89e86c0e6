// Jobs of the link (shared/JOBS.md 2-7), through the example's scene and the board stand-in.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;

public class LinkJobTests
{
    [Fact]
    public void ConnectOverWiFiShowsTheBoardsVersionsAndGames()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            Assert.Contains("FirmVersion: 41", s.Show("FirmInfo"));
            Assert.Contains("BiosStatus: Bios is up to date.", s.Show("BiosInfo"));
            Assert.Contains("DISCONNECT", s.Show("MainConnectButton"));
        }
    }

    /// <summary>The text an object shows, shown or not.</summary>
    static string TextOf(string name)
    {
        string error;
        GameObject obj = Scene.Find(name, out error);
        Assert.True(obj != null, error);
        return obj.GetComponent<TMP_Text>().text;
    }

    [Fact]
    public void ChosenLinkAndSpeedAreKeptAcrossRestarts()
    {
        using (Stage s = new Stage())
        {
            // a fresh app links by serial and knows no board yet
            s.Do("wait 0.2");
            Assert.Contains("LinkMethod: <Serial>", s.Show("SettingsPanel"));
            Assert.Equal(BKResources.HSSBitKitID, TextOf("IdText"));
            s.Until("Firmware files downloaded.", 10f);
            s.Do("wait 0.5", "click SettingsButton", "choose LinkMethod 2", "click Speed128", "click SettingsClose");

            // a restart in the same data folder
            EngineHost.Clear();
            Scene.Build();
            s.Do("wait 0.5");
            Assert.Contains("LinkMethod: <WiFi>", s.Show("SettingsPanel"));
            s.Do("click MainConnectButton", "wait 0.5");
            Assert.DoesNotContain("(hidden)", s.Show("WifiPanel"));
            s.Do("click WifiOK");
            Assert.True(s.Until("Install filter from the FAT"));
            // the chosen speed reaches the WiFi stream (serial would take 512, the default 256)
            Assert.Contains("Stream speed = SOH1", s.Output);

            // the board's id is kept: the next start shows it
            EngineHost.Clear();
            Scene.Build();
            s.Do("wait 0.2");
            Assert.Equal("1200", TextOf("IdText"));
        }
    }

    [Fact]
    public void ConnectOverSerialThenDisconnect()
    {
        using (Stage s = new Stage())
        {
            s.Connect(1);
            Assert.Contains("Found: " + Environment.GetEnvironmentVariable("BOARD_SERIAL_PORT"), s.Output);
            Assert.Contains("CMD: get-fat2", s.Output);
            Assert.Contains("FirmVersion: 41", s.Show("FirmInfo"));
            Assert.Contains("MainConnectButton: DISCONNECT", s.Show("MainConnectButton"));
            Assert.DoesNotContain("is not interactable", s.Do("click UpdatesButton", "click UpdatesBack").Output);

            s.Do("click MainConnectButton");
            Assert.True(s.Until("Connection Failed", 5f));
            s.Do("wait 0.2");
            Assert.Contains("MainConnectButton: CONNECT", s.Show("MainConnectButton"));
            // a disconnect, not a failure: no error text, and the linked buttons are off again
            Assert.Equal(string.Empty, Scene.BK.statusText.text);
            Assert.Contains("UpdatesButton is not interactable", s.Do("click UpdatesButton").Output);
        }
    }

    [Fact]
    public void ConnectOverBleToAnOldBiosOffersTheBiosUpdate()
    {
        using (Stage s = new Stage(bios: 13))
        {
            s.Connect(0);
            Assert.Contains("Found: Board-1200", s.Output);
            // bios 13 has no wide file table
            Assert.Matches(new Regex("CMD: get-fat\r?\n"), s.Output);
            string panel = s.Show("BiosPanel");
            Assert.DoesNotContain("(hidden)", panel);
            Assert.Contains("Bios 14 update available", panel);
            Assert.Contains("BiosVersion: 13", s.Show("BiosInfo"));
            Assert.Contains("New Bios update (14) is available.", s.Show("BiosInfo"));
            Assert.Contains("DISCONNECT", s.Show("MainConnectButton"));
        }
    }

    [Fact]
    public void NoBoardFoundShowsTheSearchDialogWhichScansAgain()
    {
        using (Stage s = new Stage())
        {
            s.Board.Stop();
            s.Until("Firmware files downloaded.", 10f);
            s.Do("wait 0.5", "click SettingsButton", "choose LinkMethod 0", "click SettingsClose", "click MainConnectButton");
            Assert.True(s.Until("Found 0 device(s)", 10f));
            s.Do("wait 0.2");
            string pair = s.Show("PairPanel");
            Assert.DoesNotContain("(hidden)", pair);
            Assert.Contains("NotFoundText: No device found.", pair);
            Assert.DoesNotContain("DiscoveredText", pair);
            Assert.Contains("ConnectButton: SEARCH", pair);

            // the dialog's button scans again instead of connecting
            s.Do("click ConnectButton");
            Assert.True(EngineHost.RunUntil(() => Regex.Matches(s.Output, "Found 0 device").Count == 2, 10f));
            Assert.DoesNotContain("Connecting:", s.Output);
        }
    }

    [Fact]
    public void ConnectTimeoutAndAckTimeoutResetTheConnectButton()
    {
        using (Stage s = new Stage())
        {
            // nothing listens: the link never comes up
            s.Board.Stop();
            s.Until("Firmware files downloaded.", 10f);
            s.Do("wait 0.5", "click SettingsButton", "choose LinkMethod 2", "click SettingsClose", "click MainConnectButton", "wait 0.3", "click WifiOK");
            Assert.Contains(BKResources.ComConnecting, s.Show("MainConnectButton"));
            Assert.True(s.Until("Connection Failed", 15f));
            Assert.Equal(BKResources.ComFailed, Scene.BK.statusText.text);
            Assert.Contains("MainConnectButton: " + BKResources.ComConnect, s.Show("MainConnectButton"));

            // a board that takes the link but never answers the handshake
            string[] address = Environment.GetEnvironmentVariable("BOARD_ADDRESS").Split(':');
            TcpListener silent = new TcpListener(IPAddress.Parse(address[0]), int.Parse(address[1]));
            silent.Start();
            try
            {
                s.Do("click MainConnectButton", "wait 0.3", "click WifiOK");
                Assert.True(s.Until("Connection Success", 5f));
                Assert.True(s.Until("ACK TIMEOUT.. SENDING CR/LN", 8f));
                Assert.True(s.Until("ACK TIMEOUT\n", 8f));
                s.Do("wait 0.2");
                Assert.Equal(BKResources.ComAckNak, Scene.BK.statusText.text);
                Assert.Contains("MainConnectButton: " + BKResources.ComConnect, s.Show("MainConnectButton"));
                Assert.DoesNotContain("is not interactable", s.Do("click MainConnectButton").Output);
            }
            finally
            {
                silent.Stop();
            }
        }
    }

    [Fact]
    public void ABinaryReplyCutShortLeavesTheNextConnectionWhole()
    {
        using (Stage s = new Stage())
        {
            s.Connect(2);
            // a mistyped page: a text error where the app waits for its page, then a reconnect
            s.Do("/cmd get-page 300", "wait 1", "click MainConnectButton", "wait 1", "click MainConnectButton", "wait 0.3", "click WifiOK");
            Assert.True(s.UntilCount("Install filter from the FAT", 2));
            s.Do("wait 1");
            Assert.Contains("Astro Chase", s.Show("InstalledView"));
            Assert.Contains("DISCONNECT", s.Show("MainConnectButton"));
            s.Do("/cmd free");
            Assert.True(s.UntilCount("CMD: free", 3, 10f));
            Assert.DoesNotContain("Exception", s.Output);
        }
    }

    [Fact]
    public void BetaKeyDialogRefusesAWrongKey()
    {
        using (Stage s = new Stage())
        {
            s.Until("Firmware files downloaded.", 10f);
            s.Do("wait 0.5", "key shift+B");
            Assert.DoesNotContain("(hidden)", s.Show("BetaKeyPanel"));
            foreach (string key in new[] { "1234", "12a4", "123" })
            {
                s.Do("type BetaKeyInput " + key, "click BetaKeyOK");
                string panel = s.Show("BetaKeyPanel");
                Assert.DoesNotContain("(hidden)", panel);
                Assert.Contains("BetaKeyErrorText: BETA KEY invalid.", panel);
            }
            Assert.DoesNotContain("Enabled Beta update", s.Output);

            // cancel closes it; opened again, it starts blank
            s.Do("click BetaKeyCancel");
            Assert.Contains("(hidden)", s.Show("BetaKeyPanel"));
            s.Do("key shift+B");
            string again = s.Show("BetaKeyPanel");
            Assert.Contains("BetaKeyInput: []", again);
            Assert.DoesNotContain("invalid", again);

            // the shortcut does nothing while another dialog is open
            s.Do("click BetaKeyCancel", "click SettingsButton", "key shift+B");
            Assert.Contains("(hidden)", s.Show("BetaKeyPanel"));
        }
    }
}
