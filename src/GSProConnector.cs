using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;

using GSPro;

/// <summary>
/// Link to the simulator's Open Connect API: JSON objects over TCP. What comes in on the socket's
/// thread is queued and handed to the handlers in Update, on the main thread.
/// </summary>
public class GSProConnector : MonoBehaviour
{
    public readonly string k_DeviceID = "DRANOFEN";
    public readonly string k_Units = "Yards";
    public readonly string k_APIversion = "1";

    [SerializeField]
    private string m_Host = "127.0.0.1";
    [SerializeField]
    private int m_Port = 921;

    private readonly List<IGSProMessageHandler> m_Handlers = new List<IGSProMessageHandler>();
    private readonly ConcurrentQueue<Action<IGSProMessageHandler>> m_Received = new ConcurrentQueue<Action<IGSProMessageHandler>>();

    public bool IsConnected => SocketManager.IsConnected;

    private void Awake()
    {
        SocketManager.ConnectionStateChanged += OnConnectionStateChanged;
        SocketManager.MessageReceived += OnMessageReceived;
    }

    private void OnDestroy()
    {
        SocketManager.ConnectionStateChanged -= OnConnectionStateChanged;
        SocketManager.MessageReceived -= OnMessageReceived;
    }

    private void Update()
    {
        while (m_Received.TryDequeue(out Action<IGSProMessageHandler> call))
        {
            // A handler may remove itself while it is being called.
            foreach (IGSProMessageHandler handler in m_Handlers.ToArray())
            {
                call(handler);
            }
        }
    }

    public void AddHandler(IGSProMessageHandler handler)
    {
        m_Handlers.Add(handler);
    }

    public void RemoveHandler(IGSProMessageHandler handler)
    {
        m_Handlers.Remove(handler);
    }

    // Does not hold up the frame; the result reaches the handlers as a connection state change.
    public void ConnectToGSPro()
    {
        Task.Run(() => SocketManager.Connect(m_Host, m_Port));
    }

    public void SendMessage(ShotData shotData)
    {
        SocketManager.Send(JsonConvert.SerializeObject(shotData));
    }

    private void OnConnectionStateChanged(bool isConnected)
    {
        m_Received.Enqueue(handler => handler.OnTCPConnectionStateChanged(isConnected));
    }

    /// <summary>
    /// {"Code": N, "Message": "...", "Player": {...}}: 201 player information, 202 ready, 203 round
    /// ended, anything else a response.
    /// </summary>
    private void OnMessageReceived(JObject message)
    {
        int code = (int)message["Code"];
        string text = (string)message["Message"];
        Player player = message["Player"]?.ToObject<Player>();

        m_Received.Enqueue(handler =>
        {
            switch (code)
            {
                case 201: handler.OnPlayerInfoMessage(player); break;
                case 202: handler.OnReadySignal(); break;
                case 203: handler.OnRoundEndedSignal(); break;
                default: handler.OnResponseMessage(code, text); break;
            }
        });
    }
}
