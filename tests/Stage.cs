// The stage for the job tests: once per run the update tree is written and served on loopback
// and the settings point the app at this machine; each test gets a fresh board stand-in, a fresh
// data folder and the example's scene, and drives it with the example's input lines.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BoardStandIn;
using UnityEngine;

public sealed class Stage : IDisposable
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "stage-" + Environment.ProcessId);
    public static readonly string Samples = Path.Combine(Root, "www", "samples");
    static readonly int tcpPort = FreePort(), blePort = FreePort();
    static readonly Capture output = new Capture();
    static Process http;

    public Board Board;
    public readonly string Data;

    static Stage()
    {
        string www = Path.Combine(Root, "www");
        int httpPort = FreePort();
        string host = "http://127.0.0.1:" + httpPort;
        Environment.SetEnvironmentVariable("UPDATES_HOST", host);
        Environment.SetEnvironmentVariable("BOARD_ADDRESS", "127.0.0.1:" + tcpPort);
        Environment.SetEnvironmentVariable("BOARD_BLE", "127.0.0.1:" + blePort);
        Environment.SetEnvironmentVariable("BOARD_SERIAL_PORT", Path.Combine(Root, "board-serial"));
        UpdatesStandIn.Tree.Write(www, host);
        http = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 --directory " + www + " " + httpPort)
            { RedirectStandardOutput = true, RedirectStandardError = true });
        // the server logs each request: read its streams, or it blocks once the pipe is full
        http.OutputDataReceived += (s, e) => { };
        http.ErrorDataReceived += (s, e) => { };
        http.BeginOutputReadLine();
        http.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { http.Kill(); Directory.Delete(Root, true); } catch (Exception) { } };
        Console.SetOut(output);
        for (int i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", httpPort).Close(); break; } catch (SocketException) { Thread.Sleep(100); }
        }
    }

    /// <summary>A board reporting the given bios, a fresh data folder, and the scene built.</summary>
    public Stage(int bios = 14, bool build = true)
    {
        EngineHost.Clear();
        Data = Path.Combine(Root, "data-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Data);
        Board = new Board(new BoardOptions { Tcp = "127.0.0.1:" + tcpPort, Ble = "127.0.0.1:" + blePort,
            Serial = Path.Combine(Root, "board-serial"), Bios = bios });
        Board.Start();
        if (build)
            Scene.Build();
        output.Mark();
    }

    /// <summary>Runs input lines as a person types them, a frame after each.</summary>
    public Stage Do(params string[] lines)
    {
        foreach (string line in lines)
        {
            Program.Handle(line);
            EngineHost.Frame();
        }
        return this;
    }

    /// <summary>Runs frames until the output since the last mark holds the text.</summary>
    public bool Until(string text, float seconds = 20f)
    {
        return EngineHost.RunUntil(() => Output.Contains(text), seconds);
    }

    /// <summary>Runs frames until the output since the last mark holds the text at least the given number of times.</summary>
    public bool UntilCount(string text, int times, float seconds = 20f)
    {
        return EngineHost.RunUntil(() => Output.Split(text).Length > times, seconds);
    }

    /// <summary>What was printed since the test began.</summary>
    public string Output => output.Text;

    /// <summary>The texts under an object, as the example's show line prints them.</summary>
    public string Show(string name)
    {
        int from = output.Text.Length;
        Program.Handle("show " + name);
        return output.Text.Substring(from);
    }

    /// <summary>Chooses the link and connects, as a person does, until the connected UI shows.</summary>
    public Stage Connect(int method = 2)
    {
        Until("Firmware files downloaded.", 10f);
        Do("wait 0.5", "click SettingsButton", "choose LinkMethod " + method, "click SettingsClose", "click MainConnectButton");
        if (method == 2)
            Do("wait 0.5", "click WifiOK");
        else
        {
            EngineHost.RunUntil(() => Output.Contains("Found "), 10f);
            Do("wait 0.5", "click ConnectButton");
        }
        Until("Install filter from the FAT");
        Do("wait 1");
        return this;
    }

    public void Dispose()
    {
        // STAGE_LOG names a file that keeps each test's output, for a look after a failure
        string log = Environment.GetEnvironmentVariable("STAGE_LOG");
        if (!string.IsNullOrEmpty(log))
            File.AppendAllText(log, Output);
        EngineHost.Clear();
        Board.Stop();
    }

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Keeps what is printed, from any thread.</summary>
    sealed class Capture : TextWriter
    {
        readonly StringBuilder text = new StringBuilder();
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { lock (text) text.Append(value); }
        public override void Write(string value) { lock (text) text.Append(value); }
        public void Mark() { lock (text) text.Clear(); }
        public string Text { get { lock (text) return text.ToString(); } }
    }
}
