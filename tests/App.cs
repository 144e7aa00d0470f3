using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

using GSPro;
using GSProSim;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine stand-in and the GSPro socket are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The app started as the start does it, with the GSPro stand-in on a free port; output captured.
public sealed class App : IDisposable
{
    private readonly StringWriter m_Output = new StringWriter();
    private readonly TextWriter m_Console = Console.Out, m_Synchronized;
    public readonly int GSProPort = FreePort(), StatsPort = FreePort();
    public OpenConnectServer Sim;

    public GSProScene Scene => Program.Scene;
    public string Output
    {
        get { lock (m_Synchronized) { return m_Output.ToString(); } }
    }
    public string Log => Scene.ConsoleText.text;

    public App(bool gspro = true)
    {
        // Written under the lock of the synchronized writer, which Output reads under too.
        Console.SetOut(m_Synchronized = TextWriter.Synchronized(m_Output));
        Sim = gspro ? new OpenConnectServer(GSProPort) : null;
        Program.RegisterScenes(GSProPort, $"http://127.0.0.1:{StatsPort}/v1/device");
        GSProScene previous = Scene;
        SceneManager.LoadScene("Entry");
        // Until the new scene shows how its connect at start went.
        Until(() => Scene != previous && Log != string.Empty);
    }

    public int Count(string text) => Regex.Matches(Output + Log, Regex.Escape(text)).Count;

    // What SetClub told the sensor, in order: "(handed, selector, club number)".
    public string[] ClubsSet() => Regex.Matches(Output, @"SetClub(\(.*?\))").Select(m => m.Groups[1].Value).ToArray();

    public void Run(double seconds) => Until(() => false, seconds, false);

    public void Until(Func<bool> condition, double seconds = 5, bool mustHold = true)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(15))
        {
            if (clock.Elapsed.TotalSeconds > seconds)
            {
                Assert.False(mustHold, "timed out; output:\n" + Output);
                return;
            }
            Application.RunFrame();
        }
    }

    // The first message the simulator receives after the console command.
    public JObject Sent(string command)
    {
        int before = Sim.Received.Count;
        Program.Execute(command);
        Until(() => Sim.Received.Count > before);
        return Sim.Received.ElementAt(before);
    }

    // With GSPro there, until the announcement shot is acknowledged.
    public void ConnectSensor()
    {
        Program.Execute("scan");
        Until(() => Scene.Dropdown.options.Count > 0);
        Program.Execute("connect");
        Until(() => Scene.BleConnectButtonText.text == "Disconnect" && (Sim == null || Count("OnResponseMessage::200") > 0));
    }

    public void Dispose()
    {
        SocketManager.Disconnect();
        Application.Quit();
        Sim?.Dispose();
        Console.SetOut(m_Console);
    }

    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
