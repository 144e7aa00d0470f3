// The host's part, the start: what the Unity player and the scene files would do. It builds the
// entry scene and the "GSPro" scene in code (objects, components and their serialized fields),
// runs the frame loop, reads console commands between frames and prints the screen as text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

using TMPro;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using Velsalio.Services;

// What the "GSPro" scene holds, for the console and the printed screen.
public class GSProScene
{
    public GSProManager Manager;
    public GSProConnector GSPro;
    public DRANOFENConnector Sensor;
    public Button ScanButton, BleConnectButton, GSProConnectButton, DetectButton;
    public TMP_Text ScanButtonText, BleConnectButtonText, GSProConnectButtonText, ConsoleText, BatteryText, HandedText;
    public TMP_Dropdown Dropdown;
    /// <summary>
    /// The two circles are read as green or red by DescribeScreen; the battery images' sprite name
    /// and fill amount are printed as they are.
    /// </summary>
    public Image BleCircle, GSProCircle, BatteryImage, BatteryCoverImage;
}

public static class Program
{
    /// <summary>
    /// Printed once at start and again for any command that matches no case, including a blank
    /// line.
    /// </summary>
    private const string k_Usage = "commands: screen | scan | connect | gspro | pick N | power on|off | ready BFIND STATE"
        + " | shot SPEED VLA HLA SPIN AXIS BACK SIDE | club PATH FACE ATTACK LOFT | battery LEVEL STATE | quit";

    public static GSProScene Scene { get; private set; }

    /// <summary>
    /// Arguments: [GSPRO_PORT (921)] [STATS_URL (http://127.0.0.1:9921/v1/device)]
    /// </summary>
    public static void Main(string[] args)
    {
        // A first argument that is not an integer makes int.Parse throw before any scene is
        // registered; with no arguments the port is 921 and the stats URL the local default.
        RegisterScenes(args.Length > 0 ? int.Parse(args[0]) : 921,
            args.Length > 1 ? args[1] : "http://127.0.0.1:9921/v1/device");

        // Console.ReadLine blocks, so a background thread reads lines and this queue hands them to
        // the frame loop; the null that marks the end of input is queued too and ends the loop as
        // "quit" does.
        ConcurrentQueue<string> input = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            do
            {
                input.Enqueue(line = Console.ReadLine());
            } while (line != null);
        }) { IsBackground = true }.Start();

        Console.WriteLine(k_Usage);
        // This only records the request; the entry scene is built and awakened inside the first
        // RunFrame.
        SceneManager.LoadScene("Entry");
        int printed = 0;
        while (true)
        {
            // Scene stays null until the "GSPro" builder has run, so the log read below falls back
            // to an empty string until then.
            Application.RunFrame();

            // New lines of the on-screen console log.
            string log = Scene?.ConsoleText.text ?? string.Empty;
            // Only text appended since the last frame is printed: with a one-char newline, if the
            // log was "A\n" (printed = 2) and is now "A\nB\n", Substring(2) yields "B\n" and one
            // line "B" is printed.
            foreach (string line in log.Substring(printed).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
            {
                Console.WriteLine("console: " + line);
            }
            printed = log.Length;

            // Every command that arrived since the last frame runs here, between frames on the
            // main thread, so Execute touches components while no frame is running.
            while (input.TryDequeue(out string command))
            {
                if (command == null || command.Trim() == "quit")
                {
                    // Quit calls OnApplicationQuit and then OnDestroy on every registered
                    // component before the loop returns.
                    Application.Quit();
                    return;
                }
                Execute(command);
            }

            // About 16 ms of sleep caps the loop at roughly 60 frames per second.
            Thread.Sleep(16);
        }
    }

    /// <summary>
    /// The entry scene, whose Initializer loads "GSPro", and the "GSPro" scene, whose connector
    /// reaches the simulator on 127.0.0.1:gsproPort and whose logger posts to statsUrl.
    /// </summary>
    public static void RegisterScenes(int gsproPort, string statsUrl)
    {
        // RunFrame calls a builder when its scene is loaded; the entry scene holds only the
        // Initializer.
        SceneManager.Builders["Entry"] = () => Add<Initializer>("Initializer");
        // The builder also stores the result in Scene, which Execute, DescribeScreen and the log
        // printing read.
        SceneManager.Builders["GSPro"] = () => Scene = BuildGSProScene(gsproPort, statsUrl);
    }

    private static GSProScene BuildGSProScene(int gsproPort, string statsUrl)
    {
        GSProScene s = new GSProScene();
        s.GSPro = Serialize(Add<GSProConnector>("GSProConnector"), ("m_Port", gsproPort));
        s.Sensor = Serialize(Add<DRANOFENConnector>("DRANOFENConnector"),
            ("m_SensorNames", new List<string> { "DRANOFEN-A1", "DRANOFEN-B2" }));
        // The logger gets the same connector and sensor instances that the manager gets below, so
        // both see one connection and one sensor.
        Serialize(Add<ServerLogger>("ServerLogger"), ("url", statsUrl), ("m_Connector", s.GSPro), ("m_DRANOFENConnector", s.Sensor));

        GameObject audio = new GameObject("Audio");
        AudioPlayer audioPlayer = Serialize(audio.AddComponent<AudioPlayer>(),
            ("audioSource", audio.AddComponent<AudioSource>()), ("readyClip", new AudioClip { name = "ready" }));

        (s.ScanButton, s.ScanButtonText) = (Add<Button>("ScanButton"), Text("Scan"));
        (s.BleConnectButton, s.BleConnectButtonText) = (Add<Button>("BleConnectButton"), Text("Connect"));
        (s.GSProConnectButton, s.GSProConnectButtonText) = (Add<Button>("GSProConnectButton"), Text("Connect"));
        // The detect button has no caption text, which is why DescribeScreen passes null for it.
        s.DetectButton = Add<Button>("DetectButton");
        s.Dropdown = Add<TMP_Dropdown>("BluetoothDropdown");
        s.Dropdown.captionText = Text(string.Empty);
        s.BleCircle = Add<Image>("BleCircle");
        s.GSProCircle = Add<Image>("GSProCircle");
        s.BleCircle.color = s.GSProCircle.color = Color.red;

        // The same Sprite instance is the image's starting sprite and the manager's originSprite.
        Sprite originSprite = new Sprite { name = "battery" };
        (s.BatteryText, s.HandedText, s.ConsoleText) = (Text("0%"), Text("RH"), Text(string.Empty));
        s.BatteryImage = Add<Image>("BatteryImage");
        s.BatteryImage.sprite = originSprite;
        s.BatteryCoverImage = Add<Image>("BatteryCoverImage");
        // Battery and handedness widgets all start hidden.
        s.BatteryText.enabled = s.BatteryImage.enabled = s.BatteryCoverImage.enabled = s.HandedText.enabled = false;

        // Each name must match a private instance field declared on GSProManager itself, spelling
        // included ("consolText", "charginSprite"); an unknown name makes GetField return null and
        // SetValue then throws.
        s.Manager = Serialize(Add<GSProManager>("GSProManager"),
            ("scanButton", s.ScanButton), ("scanButtonText", s.ScanButtonText), ("dropdown", s.Dropdown),
            ("bleConnectButton", s.BleConnectButton), ("bleConnectButtonText", s.BleConnectButtonText),
            ("bleCircle", s.BleCircle), ("batteryText", s.BatteryText), ("batteryImage", s.BatteryImage),
            ("batteryCoverImage", s.BatteryCoverImage), ("originSprite", originSprite),
            ("charginSprite", new Sprite { name = "battery-charging" }), ("handedText", s.HandedText),
            ("detectButton", s.DetectButton), ("gsproConnectButton", s.GSProConnectButton),
            ("gsproConnectButtonText", s.GSProConnectButtonText), ("gsproCircle", s.GSProCircle),
            ("consolText", s.ConsoleText), ("audioPlayer", audioPlayer),
            ("m_GSProConnector", s.GSPro), ("m_DRANOFENConnector", s.Sensor));
        return s;
    }

    private static T Add<T>(string name) where T : MonoBehaviour, new()
    {
        return new GameObject(name).AddComponent<T>();
    }

    private static TMP_Text Text(string text)
    {
        // Every caption gets its own object, all of them named "Text".
        TMP_Text component = Add<TMP_Text>("Text");
        component.text = text;
        return component;
    }

    // Sets serialized fields, private ones too, as the engine does when it loads a scene.
    private static T Serialize<T>(T component, params (string field, object value)[] fields)
    {
        foreach ((string field, object value) in fields)
        {
            // Only non-public instance fields of T are searched, so a public field or one declared
            // in a base class is not found and the call throws.
            typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);
        }
        return component;
    }

    /// <summary>
    /// One console command: a click (a hidden or disabled button does nothing), a pick in the
    /// dropdown, the screen, or the sensor's side.
    /// </summary>
    public static void Execute(string command)
    {
        string[] w = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Numbers are parsed with the invariant culture, so "12.5" works whatever the machine's
        // locale; a missing or malformed word throws, and nothing here catches it.
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        GSProScene s = Scene;
        // A blank line splits into no words, so FirstOrDefault gives null and the default case
        // prints the usage.
        switch (w.FirstOrDefault())
        {
            case "screen": Console.WriteLine(DescribeScreen()); break;
            case "scan": Click(s.ScanButton); break;
            case "connect": Click(s.BleConnectButton); break;
            case "gspro": Click(s.GSProConnectButton); break;
            // N is the option index; setting value stands in for the user choosing that entry.
            case "pick": s.Dropdown.value = int.Parse(w[1]); break;
            // Any word other than "on" turns the power off.
            case "power": s.Sensor.SensorPower(w[1] == "on"); break;
            case "ready": s.Sensor.SensorReady(int.Parse(w[1]), int.Parse(w[2])); break;
            // Seven numbers in usage order, for example "shot 150 12.5 -1 2800 3 2790 -150" gives
            // speed 150, VLA 12.5, HLA -1 and so on.
            case "shot": s.Sensor.SensorShot(F(1), F(2), F(3), F(4), F(5), F(6), F(7)); break;
            case "club": s.Sensor.SensorClub(F(1), F(2), F(3), F(4)); break;
            // uint.Parse rejects negative values by throwing.
            case "battery": s.Sensor.SensorBattery(uint.Parse(w[1]), uint.Parse(w[2])); break;
            default: Console.WriteLine(k_Usage); break;
        }
    }

    private static void Click(Button button)
    {
        // activeSelf reads only the button object's own flag, and the button's enabled flag must
        // also be set for the click to reach onClick.
        if (button.gameObject.activeSelf && button.enabled)
        {
            button.onClick.Invoke();
        }
    }

    public static string DescribeScreen()
    {
        GSProScene s = Scene;
        string Shown(bool shown) => shown ? "shown" : "hidden";
        string Circle(Image circle) => circle.color == Color.green ? "green" : "red";
        // A null caption prints as empty quotes, because caption?.text is null and interpolation
        // writes nothing for it.
        string Describe(Button button, TMP_Text caption) =>
            $"\"{caption?.text}\" {Shown(button.gameObject.activeSelf)} {(button.enabled ? "enabled" : "disabled")}";

        // Five lines of text, one per area, for example "GSPro:    circle red, button "Connect"
        // shown enabled".
        return $"GSPro:    circle {Circle(s.GSProCircle)}, button {Describe(s.GSProConnectButton, s.GSProConnectButtonText)}\n"
            + $"Sensor:   circle {Circle(s.BleCircle)}, scan {Describe(s.ScanButton, s.ScanButtonText)}, connect {Describe(s.BleConnectButton, s.BleConnectButtonText)}\n"
            + $"Dropdown: [{string.Join(", ", s.Dropdown.options.Select(o => o.text))}], caption \"{s.Dropdown.captionText.text}\"\n"
            + $"Battery:  {Shown(s.BatteryText.enabled)} \"{s.BatteryText.text}\", sprite {s.BatteryImage.sprite.name}, cover fill {s.BatteryCoverImage.fillAmount}\n"
            + $"Handed:   {Shown(s.HandedText.enabled)} \"{s.HandedText.text}\"; detect {Describe(s.DetectButton, null)}";
    }
}
