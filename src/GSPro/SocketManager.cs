using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GSPro
{
    /// <summary>
    /// The one TCP connection to the simulator. Sending is safe from any thread; receiving runs on
    /// a background thread, and both events are raised on the thread where the change happened.
    /// </summary>
    public static class SocketManager
    {
        private static readonly object s_Lock = new object();
        private static TcpClient s_Client;
        private static volatile bool s_IsConnected;

        public static event Action<bool> ConnectionStateChanged;
        public static event Action<JObject> MessageReceived;

        /// <summary>
        /// True only while the socket is open; false as soon as Disconnect returns.
        /// </summary>
        public static bool IsConnected => s_IsConnected;

        // Blocks until the simulator accepts or refuses; ConnectionStateChanged tells which.
        public static void Connect(string host, int port)
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(host, port);
            }
            catch (SocketException)
            {
                client.Dispose();
                ConnectionStateChanged?.Invoke(false);
                return;
            }

            lock (s_Lock)
            {
                s_Client = client;
                s_IsConnected = true;
                ConnectionStateChanged?.Invoke(true);
            }

            new Thread(() => Receive(client)) { IsBackground = true }.Start();
        }

        public static void Send(string json)
        {
            lock (s_Lock)
            {
                if (!s_IsConnected)
                {
                    return;
                }

                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    s_Client.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                    Close(s_Client);
                }
            }
        }

        public static void Disconnect()
        {
            Close(s_Client);
        }

        private static void Close(TcpClient client)
        {
            lock (s_Lock)
            {
                if (client == null || client != s_Client || !s_IsConnected)
                {
                    return;
                }

                s_IsConnected = false;
                client.Close();
                ConnectionStateChanged?.Invoke(false);
            }
        }

        // Reads JSON objects as they come, several in one read or one split over reads.
        private static void Receive(TcpClient client)
        {
            try
            {
                JsonTextReader reader = new JsonTextReader(new SocketTextReader(client.GetStream()))
                {
                    SupportMultipleContent = true
                };
                while (reader.Read())
                {
                    MessageReceived?.Invoke(JObject.Load(reader));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is JsonException)
            {
            }

            Close(client);
        }
    }
}
