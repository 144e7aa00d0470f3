// Stand-in for the DRANOFEN sensor's Bluetooth SDK (namespace Velsalio) and for the sensors
// themselves: it simulates the sensors named in the scene, and the host's console plays the
// sensor's side (power, ready, shot, club, battery). Neither the SDK nor a device is reached.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using UnityEngine;

namespace Velsalio
{
    public interface IDorvoRixBLEMessageHandler
    {
        void OnBluetoothConnected();
        void OnBluetoothDisconnected();
        void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi);
        void OnReadyData(int bfind, int state);
        void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside, bool isValidSpeed, bool isValidSpinRate, bool isValidSpinAxis, bool isValidBackSpin, bool isValidSideSpin);
        void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft);
        void OnStickData(int status, float angle, float x, float y, float z);
        void OnBatteryLevel(uint level, uint state);
        void OnDeviceState(int state, int clubSel, int clubNum, int handed, int sensor);
    }
}

namespace Velsalio.Services
{
    /// <summary>
    /// Callbacks are queued from whichever thread caused them and reach the handlers in Update, on
    /// the main thread.
    /// </summary>
    public class DRANOFENConnector : MonoBehaviour
    {
        [SerializeField]
        private List<string> m_SensorNames = new List<string>();

        private readonly object m_Lock = new object();
        private readonly List<IDorvoRixBLEMessageHandler> m_Handlers = new List<IDorvoRixBLEMessageHandler>();
        private readonly ConcurrentQueue<Action<IDorvoRixBLEMessageHandler>> m_Callbacks = new ConcurrentQueue<Action<IDorvoRixBLEMessageHandler>>();
        private volatile bool m_IsPowered = true;
        private volatile bool m_IsLinkUp;
        private volatile bool m_IsDetecting;
        private volatile string m_Session;
        private float m_NextScanReport;

        public bool IsScanning { get; private set; }
        public bool IsConnected => m_Session != null;
        public bool IsDetecting => m_IsDetecting;

        public void Init() => Debug.Log("[DRANOFEN] SDK initialised");
        public void AddHandler(IDorvoRixBLEMessageHandler handler) => m_Handlers.Add(handler);
        public void RemoveHandler(IDorvoRixBLEMessageHandler handler) => m_Handlers.Remove(handler);
        public void StartScan() => (IsScanning, m_NextScanReport) = (true, Time.time);
        public void StopScan() => IsScanning = false;

        // The link comes up at once; a session follows only for a known sensor that is powered.
        public void Connect(string name)
        {
            m_IsLinkUp = true;
            m_Callbacks.Enqueue(handler => handler.OnBluetoothConnected());

            Thread.Sleep(500);
            if (m_IsLinkUp && m_IsPowered && m_SensorNames.Contains(name))
            {
                m_Session = name;
                Debug.Log($"[DRANOFEN] session with {name}");
            }
        }

        public void Disconnect()
        {
            lock (m_Lock)
            {
                if (!m_IsLinkUp)
                {
                    return;
                }

                m_IsLinkUp = false;
                m_Session = null;
                m_IsDetecting = false;
            }
            m_Callbacks.Enqueue(handler => handler.OnBluetoothDisconnected());
        }

        public void Detect(int mode)
        {
            m_IsDetecting = (mode == 1);
            Debug.Log($"[DRANOFEN] Detect({mode})");
        }

        public void SetClub(int handed, int sel, int num) => Debug.Log($"[DRANOFEN] SetClub({handed}, {sel}, {num})");

        // The connected sensor's id, made from its name.
        public string GetDeviceUuid()
        {
            string name = m_Session;
            return name == null ? string.Empty : Id(name).ToString();
        }

        #region The sensor's side
        public void SensorPower(bool on)
        {
            m_IsPowered = on;
            if (!on)
            {
                Disconnect();
            }
        }

        public void SensorReady(int bfind, int state) => PostFromSensor(handler => handler.OnReadyData(bfind, state));

        public void SensorShot(float speed, float vla, float hla, float spin, float axis, float back, float side) =>
            PostFromSensor(handler => handler.OnShotData(speed, vla, hla, spin, axis, back, side, true, true, true, true, true));

        public void SensorClub(float path, float face, float attack, float loft) =>
            PostFromSensor(handler => handler.OnClubData(path, face, attack, loft));

        public void SensorBattery(uint level, uint state) => PostFromSensor(handler => handler.OnBatteryLevel(level, state));
        #endregion

        private void Update()
        {
            if (IsScanning && m_IsPowered && Time.time >= m_NextScanReport)
            {
                m_NextScanReport = Time.time + 0.5f;
                foreach (string name in m_SensorNames)
                {
                    string addr = Id(name).ToString();
                    m_Callbacks.Enqueue(handler => handler.OnScanResult(addr, addr.Length, name, name.Length, -60));
                }
            }

            while (m_Callbacks.TryDequeue(out Action<IDorvoRixBLEMessageHandler> call))
            {
                foreach (IDorvoRixBLEMessageHandler handler in m_Handlers.ToArray())
                {
                    call(handler);
                }
            }
        }

        // What the sensor sends reaches the handlers only while a session is up.
        private void PostFromSensor(Action<IDorvoRixBLEMessageHandler> call)
        {
            if (IsConnected)
            {
                m_Callbacks.Enqueue(call);
            }
        }

        private static Guid Id(string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
    }
}
