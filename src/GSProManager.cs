/*
 * Bridges a Bluetooth sensor connector (m_DRANOFENConnector) and a TCP simulator connector
 * (m_GSProConnector). It implements both handler interfaces, so each connector calls back into
 * this component. Sensor callbacks fill one shared ShotData object, built in Awake, and send it to
 * the simulator. Simulator callbacks choose the club on the sensor and start or stop detection.
 * OnShotData sends ball data, and OnResponseMessage resends it on a 5xx reply until a 200 "Ball
 * Data received" arrives. Button handlers drive scanning, connecting and disconnecting, and the
 * Update* helpers keep the UI and console text in step with connection state.
 */
using System;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using Velsalio;
using Velsalio.Models;
using Velsalio.Services;
using GSPro;

public class GSProManager : MonoBehaviour, IGSProMessageHandler, IDorvoRixBLEMessageHandler
{
    [Header("Scan Button")]
    [SerializeField]
    private Button scanButton;
    [SerializeField]
    private TMP_Text scanButtonText;

    [Space]
    [Header("Bluetooth List Dropdown")]
    [SerializeField]
    private TMP_Dropdown dropdown;

    [Space]
    [Header("Bluetooth Connect Button")]
    [SerializeField]
    private Button bleConnectButton;
    [SerializeField]
    private TMP_Text bleConnectButtonText;

    [Space]
    [Header("Bluetooth Connection State Circle")]
    [SerializeField]
    private Image bleCircle;

    [Space]
    [Header("DRANOFEN Device Info")]
    [SerializeField]
    private TMP_Text batteryText;
    [SerializeField]
    private Image batteryImage;
    [SerializeField]
    private Image batteryCoverImage;
    [SerializeField]
    private Sprite originSprite;
    [SerializeField]
    private Sprite charginSprite;
    [SerializeField]
    private TMP_Text handedText;
    [SerializeField]
    private Button detectButton;

    [Space]
    [Header("GSPro Connect Button")]
    [SerializeField]
    private Button gsproConnectButton;
    [SerializeField]
    private TMP_Text gsproConnectButtonText;

    [Space]
    [Header("GSPro Connection State Circle")]
    [SerializeField]
    private Image gsproCircle;

    [Space]
    [Header("Console log")]
    [SerializeField]
    private TMP_Text consolText;

    [Space]
    [Header("Audio")]
    [SerializeField]
    private AudioPlayer audioPlayer;

    [Space]
    [SerializeField]
    private GSProConnector m_GSProConnector;
    [SerializeField]
    private DRANOFENConnector m_DRANOFENConnector;

    /// <summary>
    /// One ShotData instance is reused for every message. Each sender overwrites the option flags
    /// and only the parts it fills, so ball and club values stay as the last sender left them.
    /// </summary>
    private ShotData m_ShotData;
    /// <summary>
    /// Incremented before each ball-data send, so the first shot after start goes out as number 2.
    /// </summary>
    private int m_ShotNumber = 1;

    /// <summary>
    /// Makes the ready sound play once per ready phase. It is cleared on state 0 and after a shot,
    /// and set when the simulator acknowledges ball data.
    /// </summary>
    private bool m_HasPlayedReadyEffect = false;

    /// <summary>
    /// Set only by a 200 "Ball Data received" reply and cleared after each OnShotData send. While
    /// it is false, any reply with code 500 or more resends the shot.
    /// </summary>
    private bool m_IsSendingShotDataSuccess;
    /// <summary>
    /// Set through SetSwingStickMode. In OnPlayerInfoMessage these flags pick virtualSel over
    /// realSel, for non-putter clubs and for putters respectively.
    /// </summary>
    private bool m_IsSwingStickDRIR = false;
    private bool m_IsSwingStickPT = false;

    // message
    private StringBuilder m_Log = new StringBuilder();
    /// <summary>
    /// The last values passed to SetClub. -1 means nothing has been sent yet, so the next player
    /// info always differs and triggers SetClub.
    /// </summary>
    private int m_Handed = -1;
    private int m_ClubNum = -1;
    private int m_ClubSel = -1;

    /// <summary>
    /// Converts metres per second to miles per hour: a sensor speed of 10 m/s is sent as 22.3694.
    /// </summary>
    private readonly float k_ms2mph = 2.23694f;
    /// <summary>
    /// Holds the scan timeout so that a manual stop or a first scan result can cancel it.
    /// </summary>
    private Coroutine bleScanTimeCoroutine;

    /// <summary>
    /// Maps the club code in the simulator's player info to the values passed to SetClub. A code
    /// missing here leaves the club unchanged.
    /// </summary>
    private readonly Dictionary<string, ClubInfo> m_ClubDic = new Dictionary<string, ClubInfo> {

        {"DR", new ClubInfo(ClubInfo.ClubType.driver,     4,  2,  1)},
        {"W2", new ClubInfo(ClubInfo.ClubType.wood3,      5,  1,  2)},
        {"W3", new ClubInfo(ClubInfo.ClubType.wood3,      5,  1,  3)},
        {"W4", new ClubInfo(ClubInfo.ClubType.wood5,      5,  1,  4)},
        {"W5", new ClubInfo(ClubInfo.ClubType.wood5,      5,  1,  5)},
        {"W6", new ClubInfo(ClubInfo.ClubType.wood7,      5,  1,  6)},
        {"W7", new ClubInfo(ClubInfo.ClubType.wood7,      5,  1,  7)},
        {"H2", new ClubInfo(ClubInfo.ClubType.wood3,      5,  1, 12)},
        {"H3", new ClubInfo(ClubInfo.ClubType.wood3,      5,  1, 13)},
        {"H4", new ClubInfo(ClubInfo.ClubType.wood5,      5,  1, 14)},
        {"H5", new ClubInfo(ClubInfo.ClubType.wood5,      5,  1, 15)},
        {"H6", new ClubInfo(ClubInfo.ClubType.wood7,      5,  1, 16)},
        {"H7", new ClubInfo(ClubInfo.ClubType.wood7,      5,  1, 17)},
        {"I2", new ClubInfo(ClubInfo.ClubType.iron4,      6,  0,  2)},
        {"I3", new ClubInfo(ClubInfo.ClubType.iron4,      6,  0,  3)},
        {"I4", new ClubInfo(ClubInfo.ClubType.iron4,      6,  0,  4)},
        {"I5", new ClubInfo(ClubInfo.ClubType.iron5,      6,  0,  5)},
        {"I6", new ClubInfo(ClubInfo.ClubType.iron6,      6,  0,  6)},
        {"I7", new ClubInfo(ClubInfo.ClubType.iron7,      6,  0,  7)},
        {"I8", new ClubInfo(ClubInfo.ClubType.iron8,      6,  0,  8)},
        {"I9", new ClubInfo(ClubInfo.ClubType.iron9,      6,  0,  9)},
        {"PW", new ClubInfo(ClubInfo.ClubType.P_Wedge,    6,  0, 10)},
        {"GW", new ClubInfo(ClubInfo.ClubType.A_Wedge,    6,  0, 11)},
        {"SW", new ClubInfo(ClubInfo.ClubType.S_Wedge,    6,  0, 12)},
        {"LW", new ClubInfo(ClubInfo.ClubType.S_Wedge,    6,  0, 17)},
        {"PT", new ClubInfo(ClubInfo.ClubType.putter,     7,  3,  1)},
    };

    private void Awake()
    {
        ResolutionScaler.SetResolution(1086, 520);

        // Registering makes the connectors call this object's handler methods. Without it, no
        // sensor or simulator events reach this class.
        if (m_GSProConnector != null)
        {
            m_GSProConnector.AddHandler(this);
        }

        if(m_DRANOFENConnector != null)
        {
            m_DRANOFENConnector.Init();
            m_DRANOFENConnector.AddHandler(this);
        }

        // The identity fields are copied from the connector once. Later messages change only the
        // shot number, data and options.
        m_ShotData = new ShotData
        {
            DeviceID = m_GSProConnector.k_DeviceID,
            Units = m_GSProConnector.k_Units,
            APIversion = m_GSProConnector.k_APIversion
        };
        m_ShotData.ShotNumber = m_ShotNumber;
        // The sub-objects are created once here, so the null checks in the senders pass for the
        // object built in this method.
        m_ShotData.BallData = new BallData();
        m_ShotData.ClubData = new ClubData();
        m_ShotData.ShotDataOptions = new ShotDataOptions();

        scanButton.onClick.AddListener(BTScanButton_Click);
        bleConnectButton.onClick.AddListener(BTConnectButton_Click);
        gsproConnectButton.onClick.AddListener(GSProConnectButton_Click);
    }

    private void Start()
    {
        // Connects to the simulator at startup, just as pressing its connect button does.
        GSProConnectButton_Click();
    }

    private void OnDestroy()
    {
        if (m_GSProConnector != null && this != null)
        {
            m_GSProConnector.RemoveHandler(this);
        }

        if(m_DRANOFENConnector != null && this != null)
        {
            m_DRANOFENConnector.RemoveHandler(this);
            m_DRANOFENConnector.Disconnect();
        }
    }

    private void OnApplicationQuit()
    {
        if (m_GSProConnector != null && m_GSProConnector.IsConnected)
        {
            // Asks the socket to close. The main thread then blocks on a pool task until the
            // connector reports disconnected and a further 3 seconds pass.
            SocketManager.Disconnect();

            Task.Run(async () =>
            {
                while (m_GSProConnector.IsConnected) { }
                await Task.Delay(3000);
            }).Wait();
        }
    }

    #region DRANOFEN Sensor Message
    public void OnBluetoothConnected()
    {
        // Confirming the connection takes several frames, so the check runs as a coroutine.
        StartCoroutine(OnBluetoothConnectedCoroutine());
    }

    private IEnumerator OnBluetoothConnectedCoroutine()
    {
        // Accumulates frame time up to 10 seconds. Breaking out early keeps it at 10 or below, so
        // only a real timeout passes the check below. Example: a connection after 2.3 s leaves
        // time at 2.3 and takes the success branch.
        float time = 0;

        while (time <= 10f)
        {
            if (m_DRANOFENConnector.IsConnected)
            {
                break;
            }

            time += Time.deltaTime;
            yield return null;
        }

        // Pauses one second before acting on the result, in both branches.
        yield return new WaitForSeconds(1.0f);

        if (time > 10f && !m_DRANOFENConnector.IsConnected)
        {
            m_DRANOFENConnector.Disconnect();
            bleConnectButtonText.text = "Disconnecting";

            UpdateConsoleLog("Failed connecting bluetooth, Please try again in a moment.");
            Debug.Log("===========Bluetooth Connect Faield=============");
        }
        else
        {
            UpdateBTCircleColor(true);
            UpdateBTConnectButtonState(true);
            UpdateConsoleLog("Connected bluetooth");
            Debug.Log("===========Bluetooth Connected=============");

            // If the simulator link is already up, an all-zero shot goes out a second later.
            // OnTCPConnectionStateChanged does the same when that link comes up second, so the
            // first message is sent by whichever connection finishes last.
            if (m_GSProConnector.IsConnected)
            {
                yield return new WaitForSeconds(1f);

                OnShotData(0, 0, 0, 0, 0, 0, 0, false, false, false, false, false);
            }
        }
    }

    public void OnBluetoothDisconnected()
    {
        // Ends the connect wait and the scan timeout, along with any other coroutine on this
        // component.
        StopAllCoroutines();
        Debug.Log("===========Bluetooth Disconnected=============");

        UpdateBTCircleColor(false);
        UpdateBTConnectButtonState(false);
        UpdateConsoleLog("Disconnected bluetooth");

        UpdateBatteryText(false, 0u, 0u);

        // Reset to -1 so the first player info after reconnecting differs from the cache and sends
        // SetClub again.
        m_ClubNum = -1;
        m_ClubSel = -1;
        m_Handed = -1;
    }

    public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
    {
        // Each result adds its name once, and the first result also cancels the 10-second
        // no-result timeout.
        UpdateBTItemDropdown(name);

        if (bleScanTimeCoroutine != null)
        {
            StopCoroutine(bleScanTimeCoroutine);
        }
    }

    public void OnReadyData(int bfind, int state)
    {
        bool ready = false;
        // The selection decides which state means ready. Above 3 it is state 1. Otherwise it is
        // state 2, and state 1 re-arms the sound for the next state 2. Example: with selection 2,
        // the states 1,2,1,2 play the sound twice.
        if (m_ClubSel > 3)
        {
            if (state == 1 && !m_HasPlayedReadyEffect)
            {
                m_HasPlayedReadyEffect = true;
                audioPlayer.PlayReadySound();
            }
            ready = (state == 1);
        }
        else
        {
            if (state == 1 && m_HasPlayedReadyEffect)
            {
                m_HasPlayedReadyEffect = false;
            }
            else if (state == 2 && !m_HasPlayedReadyEffect)
            {
                m_HasPlayedReadyEffect = true;
                audioPlayer.PlayReadySound();
            }

            ready = (state == 2);
        }

        // State 0 overrides both branches: the monitor is not ready and the sound is re-armed.
        if (state == 0)
        {
            m_HasPlayedReadyEffect = false;
            ready = false;
        }

        // send message
        if (m_ShotData.ShotDataOptions != null)
        {
            // A status-only message with no ball or club data. It carries readiness and whether
            // bfind reports a ball (value 1).
            m_ShotData.ShotDataOptions.ContainsBallData = false;
            m_ShotData.ShotDataOptions.ContainsClubData = false;
            m_ShotData.ShotDataOptions.LaunchMonitorIsReady = ready;
            m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = (bfind == 1);
            m_ShotData.ShotDataOptions.IsHeartBeat = false;
        }

        m_GSProConnector.SendMessage(m_ShotData);
    }

    public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside, bool isValidSpeed, bool isValidSpinRate, bool isValidSpinAxis, bool isValidBackSpin, bool isValidSideSpin)
    {
        // Pre-increments, so the counter and the message both move to the next number before
        // sending.
        m_ShotData.ShotNumber = ++m_ShotNumber;

        if(m_ShotData.BallData != null)
        {
            // Speed arrives in m/s and is converted. Spin axis and side spin change sign, and the
            // other values pass through unchanged.
            m_ShotData.BallData.Speed = speed * k_ms2mph;
            m_ShotData.BallData.VLA = angle;
            m_ShotData.BallData.HLA = dir;
            m_ShotData.BallData.TotalSpin = srate;
            m_ShotData.BallData.SpinAxis = -saxis;
            m_ShotData.BallData.BackSpin = sback;
            m_ShotData.BallData.SideSpin = -sside;
        }

        if(m_ShotData.ShotDataOptions != null)
        {
            // Ball data only; the club data object keeps its last values but is flagged as absent.
            m_ShotData.ShotDataOptions.ContainsBallData = true;
            m_ShotData.ShotDataOptions.ContainsClubData = false;
            m_ShotData.ShotDataOptions.IsHeartBeat = true;
        }

        Debug.Log($"OnShotData[{m_ShotData.ShotNumber}]::{speed}, {angle}, {dir}, {srate}, {saxis}, {sback}, {sside}");

        m_GSProConnector.SendMessage(m_ShotData);

        m_HasPlayedReadyEffect = false;
        // Clearing the success flag arms the 5xx resend in OnResponseMessage until the simulator
        // acknowledges this shot.
        m_IsSendingShotDataSuccess = false;
    }

    public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft)
    {
        if(m_ShotData.ClubData != null)
        {
            m_ShotData.ClubData.Path = path;
            m_ShotData.ClubData.FaceToTarget = faceAngle;
            m_ShotData.ClubData.AngleOfAttack = attackAngle;
            m_ShotData.ClubData.Loft = dynamicLoft;
        }

        if(m_ShotData.ShotDataOptions != null)
        {
            // Sent as a separate club-only message under the current shot number, so it pairs with
            // the last ball shot sent.
            m_ShotData.ShotDataOptions.ContainsBallData = false;
            m_ShotData.ShotDataOptions.ContainsClubData = true;
            m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
            m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
            m_ShotData.ShotDataOptions.IsHeartBeat = true;
        }

        Debug.Log($"OnClubData[{m_ShotData.ShotNumber}]::{path}, {faceAngle}, {attackAngle}, {dynamicLoft}");

        m_GSProConnector.SendMessage(m_ShotData);
    }

    public void OnStickData(int status, float angle, float x, float y, float z)
    {
    }

    public void OnBatteryLevel(uint level, uint state)
    {
        // The battery UI shows only while the sensor is connected.
        UpdateBatteryText(m_DRANOFENConnector.IsConnected, level, state);
    }

    public void OnDeviceState(int state, int clubSel, int clubNum, int handed, int sensor)
    {
    }

    public void OnPlayerInfoMessage(Player player)
    {
        Debug.Log($"OnPlayerInfoMessage:: {player.Handed}, {player.Club}, {player.DistanceToTarget}, {player.Surface}");

        // Only the exact code "LH" counts as left (1); anything else is right (0).
        int handed = player.Handed == "LH" ? 1 : 0;

        // Player info with no club or a zero distance is ignored.
        if (player.Club == null || player.DistanceToTarget == 0)
        {
            return;
        }

        if (m_ClubDic.TryGetValue(player.Club, out ClubInfo clubInfo))
        {
            int sel;
            // Putters follow the putter swing-stick flag, and every other club follows the DR/IR
            // flag.
            if (clubInfo.clubType == ClubInfo.ClubType.putter)
            {
                sel = m_IsSwingStickPT ? clubInfo.virtualSel : clubInfo.realSel;
            }
            else
            {
                sel = m_IsSwingStickDRIR ? clubInfo.virtualSel : clubInfo.realSel;
            }

            // SetClub is sent only when the handedness, club number or selection changed, so
            // repeated identical player info causes no sensor traffic.
            if (m_Handed != handed || m_ClubNum != clubInfo.num || m_ClubSel != sel)
            {
                m_DRANOFENConnector.SetClub(handed, sel, clubInfo.num);

                m_Handed = handed;
                m_ClubNum = clubInfo.num;
                m_ClubSel = sel;
            }
        }
    }

    public void OnReadySignal()
    {
        Debug.Log("OnReadySignal");
        // IsDetecting is checked now, and Detect(1) runs on a pool thread 1.5 seconds later.
        if (!m_DRANOFENConnector.IsDetecting)
        {
            Task.Run(async () =>
            {
                await Task.Delay(1500);

                m_DRANOFENConnector.Detect(1);
            });
        }
    }

    public void OnRoundEndedSignal()
    {
        Debug.Log("OnRoundEndedSignal");
        // Stops detection only if it is running.
        if (m_DRANOFENConnector.IsDetecting)
        {
            m_DRANOFENConnector.Detect(0);
        }
    }
    #endregion

    #region Gspro Message
    public void OnTCPConnectionStateChanged(bool isConnected)
    {
        UpdateGSProCircleColor(isConnected);

        if (isConnected)
        {
            UpdateConsoleLog("Connected GSPro");
            // The connect button hides while connected and shows again on disconnect so the user
            // can reconnect.
            gsproConnectButton.gameObject.SetActive(false);

            // Sends the initial all-zero shot when the sensor connected first.
            if (m_DRANOFENConnector.IsConnected)
            {
                OnShotData(0, 0, 0, 0, 0, 0, 0, false, false, false, false, false);
            }
        }
        else
        {
            UpdateConsoleLog("Disconnected from GSPro");
            gsproConnectButton.gameObject.SetActive(true);
        }
    }

    public void OnResponseMessage(int code, string message)
    {
        Debug.Log($"OnResponseMessage::{code}, {message}");

        // response ball data
        if (message.Equals("Ball Data received"))
        {
            Debug.Log("\n-------------------------------------------------------------------------------------------------" + System.DateTime.Now.ToString("ss.fff"));

            // Only a 200 for ball data marks the shot as delivered. It stops further resends and
            // keeps the ready sound silent until it is re-armed.
            if (code == 200)
            {
                m_HasPlayedReadyEffect = true;
                m_IsSendingShotDataSuccess = true;
            }
        }

        // GSPro not ready to accept ball data,  resend ball data
        if (code >= 500 && !m_IsSendingShotDataSuccess)
        {
            Debug.Log("Resend Shot Data");

            // The resend reuses the ball values of the last shot with the readiness flags cleared.
            // Any reply of 500 or more triggers it while the last shot is unacknowledged,
            // including replies to status or club messages.
            if (m_ShotData.ShotDataOptions != null)
            {
                m_ShotData.ShotDataOptions.ContainsBallData = true;
                m_ShotData.ShotDataOptions.ContainsClubData = false;
                m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
                m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
                m_ShotData.ShotDataOptions.IsHeartBeat = true;
            }

            m_GSProConnector.SendMessage(m_ShotData);
        }
    }
    #endregion

    #region UIButton Actions
    /// <summary>
    /// button action to scan bluetooth devices
    /// </summary>
    private void BTScanButton_Click()
    {
        // Works as a toggle: a running scan stops and its timeout is cancelled; otherwise a scan
        // starts with a 10-second timeout.
        if (m_DRANOFENConnector.IsScanning)
        {
            m_DRANOFENConnector.StopScan();

            UpdateConsoleLog("Stop scan ...");
            UpdateBTScanButtonState(false);

            if (bleScanTimeCoroutine != null)
            {
                StopCoroutine(bleScanTimeCoroutine);
                bleScanTimeCoroutine = null;
            }
        }
        else
        {
            m_DRANOFENConnector.StartScan();

            UpdateConsoleLog("Start scan ...");
            UpdateBTScanButtonState(true);

            bleScanTimeCoroutine = StartCoroutine(CheckBleScanTimeOutCoroutine());
        }
    }

    private IEnumerator CheckBleScanTimeOutCoroutine()
    {
        // Uses real time, so Time.timeScale does not affect it.
        yield return new WaitForSecondsRealtime(10f);

        // If no device was found, calling the toggle while the scan runs stops the scan and resets
        // the button.
        if (dropdown.options.Count == 0)
        {
            UpdateConsoleLog("Make sure Bluetooth is available and the launch monitor is powered on.");
            BTScanButton_Click();
        }
    }

    /// <summary>
    /// button action to connect or disconnect bluetooth
    /// </summary>
    private void BTConnectButton_Click()
    {
        if (m_DRANOFENConnector.IsConnected)
        {
            Debug.Log("===========Trying to disconnect bluetooth=============");
            // The button stays disabled until the connected or disconnected callback re-enables it
            // through UpdateBTConnectButtonState.
            bleConnectButton.enabled = false;
            bleConnectButtonText.text = "Disconnecting";

            // Stops detection before the link is dropped.
            if (m_DRANOFENConnector.IsDetecting)
            {
                m_DRANOFENConnector.Detect(0);
            }

            // Disconnect and Connect run on pool threads, not on the main thread.
            Task.Run(() =>
            {
                m_DRANOFENConnector.Disconnect();
            });
        }
        else
        {
            Debug.Log("===========Trying to connect bluetooth=============");
            // Stops a running scan before connecting.
            if (m_DRANOFENConnector.IsScanning)
            {
                m_DRANOFENConnector.StopScan();

                UpdateConsoleLog("Stop scan ...");
                scanButtonText.text = "Scan";
            }

            // The device is chosen by the dropdown caption. An empty caption, as before any scan
            // result, does nothing.
            string name = dropdown.captionText.text;
            if (!String.IsNullOrEmpty(name))
            {
                Task.Run(() =>
                {
                    m_DRANOFENConnector.Connect(name);
                });

                bleConnectButton.enabled = false;
                bleConnectButtonText.text = "Connecting";
            }
        }
    }

    /// <summary>
    /// button action to connect gspro
    /// </summary>
    private void GSProConnectButton_Click()
    {
        // Does nothing without a connector or when already connected.
        if (m_GSProConnector == null)
        {
            return;
        }

        if (!m_GSProConnector.IsConnected)
        {
            m_GSProConnector.ConnectToGSPro();
        }
    }
    #endregion

    public void UpdateConsoleLog(string message)
    {
        // Keeps the full history and replaces the text with all of it each time.
        m_Log.AppendLine(message);
        consolText.text = m_Log.ToString();
    }

    private void UpdateBTItemDropdown(string name)
    {
        bool isDuplicated = false;

        // Names are compared exactly, and a repeat is ignored without a log line.
        for (int i = 0; i < dropdown.options.Count; i++)
        {
            if (dropdown.options[i].text.Equals(name))
            {
                isDuplicated = true;
                break;
            }
        }

        if (isDuplicated)
        {
            return;
        }

        dropdown.options.Add(new TMP_Dropdown.OptionData(name));
        // The caption is set by hand for the first entry because BTConnectButton_Click reads the
        // device name from it.
        if (dropdown.options.Count == 1)
        {
            dropdown.captionText.text = dropdown.options[0].text;
        }

        UpdateConsoleLog("Scanned " + name + " ...");
    }

    private void UpdateBTCircleColor(bool isConnected)
    {
        bleCircle.color = isConnected ? Color.green : Color.red;
    }

    private void UpdateBTScanButtonState(bool isScanning)
    {
        scanButtonText.text = isScanning ? "Stop" : "Scan";
        scanButton.enabled = true;
    }

    private void UpdateBTConnectButtonState(bool isConnected)
    {
        bleConnectButtonText.text = isConnected ? "Disconnect" : "Connect";
        bleConnectButton.enabled = true;
    }

    private void UpdateGSProCircleColor(bool isConnected)
    {
        gsproCircle.color = isConnected ? Color.green : Color.red;
    }

    private void UpdateBatteryText(bool isConnected, uint batteryLevel, uint chargingStatus)
    {
        // Hidden while disconnected, though the text is still written.
        batteryText.enabled = isConnected;
        batteryImage.enabled = isConnected;
        batteryCoverImage.enabled = isConnected;
        batteryText.text = $"{batteryLevel}%";

        // Status 2 shows the charging sprite with no cover. Any other status uses the normal
        // sprite and adds a quarter of cover per band: 80 gives 0, 60 gives 0.25, 30 gives 0.5 and
        // 10 gives 0.75.
        if (chargingStatus != 2)
        {
            if (batteryImage.sprite != originSprite)
            {
                batteryImage.sprite = originSprite;
            }

            if (batteryLevel >= 75)
            {
                batteryCoverImage.fillAmount = 0.0f;
            }
            else if (batteryLevel >= 50)
            {
                batteryCoverImage.fillAmount = 0.25f;
            }
            else if (batteryLevel >= 25)
            {
                batteryCoverImage.fillAmount = 0.5f;
            }
            else
            {
                batteryCoverImage.fillAmount = 0.75f;
            }
        }
        else
        {
            if(chargingStatus == 2)
            {
                batteryImage.sprite = charginSprite;
                batteryCoverImage.fillAmount = 0.0f;
            }
        }
    }

    private void UpdateHandedText(bool isConnected, int handed)
    {
        handedText.enabled = isConnected;

        /*
         * 0 : right
         * 1 : left
         */
        handedText.text = (handed == 0) ? "RH" : "LH";
    }

    public void SetSwingStickMode(bool isSwingStickDRIR, bool isSwingStickPT)
    {
        m_IsSwingStickDRIR = isSwingStickDRIR;
        m_IsSwingStickPT = isSwingStickPT;

        // Both branches turn any selection except 7 into 6 minus itself; for example, 4 becomes 2
        // and 2 becomes 4. Then 7 becomes 3 when the putter flag is set, and 3 becomes 7 when it
        // is not.
        if(isSwingStickDRIR && m_ClubSel != 7)
        {
            m_ClubSel -= (m_ClubSel - 3) * 2;
        }
        else if(!isSwingStickDRIR && m_ClubSel != 7)
        {
            m_ClubSel += (3 - m_ClubSel) * 2;
        }

        if (isSwingStickPT && m_ClubSel == 7)
        {
            m_ClubSel = 3;
        }
        else if (!isSwingStickPT && m_ClubSel == 3)
        {
            m_ClubSel = 7;
        }

        // Sends with the cached handedness and club number, which are still -1 if no player info
        // has arrived.
        m_DRANOFENConnector.SetClub(m_Handed, m_ClubSel, m_ClubNum);
    }

    public void SaveCurrentState()
    {
        // Written under fixed PlayerPrefs keys that LoadLastState reads back; detection is stored
        // as 1 or 0.
        PlayerPrefs.SetInt("Handed", m_Handed);
        PlayerPrefs.SetInt("ClubNum", m_ClubNum);
        PlayerPrefs.SetInt("ClubSel", m_ClubSel);
        PlayerPrefs.SetInt("DetecMode", m_DRANOFENConnector.IsDetecting ? 1 : 0); 
    }

    public void LoadLastState()
    {
        // Missing keys give 0, so a first run loads right hand with club number and selection 0.
        m_Handed = PlayerPrefs.GetInt("Handed", 0);
        m_ClubNum = PlayerPrefs.GetInt("ClubNum");
        m_ClubSel = PlayerPrefs.GetInt("ClubSel");
        bool detectMode = PlayerPrefs.GetInt("DetecMode", 0) == 1;

        // A saved detect mode with a live sensor resends the club. A saved idle mode stops
        // detection. A saved detect mode without a sensor only restores the fields.
        if(detectMode && m_DRANOFENConnector.IsConnected)
        {
            m_DRANOFENConnector.SetClub(m_Handed, m_ClubSel, m_ClubNum);
        }
        else if(!detectMode)
        {
            m_DRANOFENConnector.Detect(0);
        }
    }
}
