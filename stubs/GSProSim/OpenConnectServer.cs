// Stand-in for the GSPro simulator's Open Connect side (the host program): a TCP server on
// 127.0.0.1 that takes the launch monitor's JSON messages, prints them and answers as the app
// expects. It simulates no golf.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GSProSim
{
    /// <summary>
    /// Takes one launch monitor at a time and answers each message with ball data with
    /// {"Code":200,"Message":"Ball Data received"}, or 501 while busy.
    /// </summary>
    public class OpenConnectServer : IDisposable
    {
        private readonly TcpListener m_Listener;
        private readonly object m_Lock = new object();
        private TcpClient m_Client;
        private int m_Busy;

        public readonly ConcurrentQueue<JObject> Received = new ConcurrentQueue<JObject>();
        public int Port { get; }
        public bool IsConnected => m_Client != null;

        public OpenConnectServer(int port)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        // busy N: the next N ball messages get 501.
        public void Execute(string command)
        {
            string[] w = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (w.Length > 0 ? w[0] : string.Empty)
            {
                case "player" when w.Length >= 4:
                    Send(201, "GSPro Player Information", new
                    {
                        Handed = w[1],
                        Club = w[2],
                        DistanceToTarget = double.Parse(w[3]),
                        Surface = w.Length > 4 ? w[4] : "Fairway"
                    });
                    break;
                case "ready": Send(202, "GSPro ready"); break;
                case "end": Send(203, "GSPro round ended"); break;
                case "busy" when w.Length == 2: lock (m_Lock) { m_Busy = int.Parse(w[1]); } break;
                case "drop": lock (m_Lock) { m_Client?.Close(); } break;
                default: Console.WriteLine("commands: player RH|LH CLUB DISTANCE [SURFACE] | ready | end | busy N | drop | quit"); break;
            }
        }

        public void Send(int code, string message, object player = null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Code = code, Message = message, Player = player }));
            lock (m_Lock)
            {
                try
                {
                    m_Client?.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                }
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
            Execute("drop");
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_Listener.AcceptTcpClient();
                    lock (m_Lock)
                    {
                        m_Client?.Close();
                        m_Client = client;
                    }
                    Console.WriteLine("launch monitor connected");
                    new Thread(() => Receive(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Receive(TcpClient client)
        {
            try
            {
                JsonTextReader reader = new JsonTextReader(new GSPro.SocketTextReader(client.GetStream())) { SupportMultipleContent = true };
                while (reader.Read())
                {
                    OnMessage(JObject.Load(reader));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is JsonException)
            {
            }

            lock (m_Lock)
            {
                m_Client = (m_Client == client) ? null : m_Client;
            }
            client.Close();
            Console.WriteLine("launch monitor disconnected");
        }

        private void OnMessage(JObject message)
        {
            Received.Enqueue(message);
            JToken options = message["ShotDataOptions"];
            bool ball = (bool?)options?["ContainsBallData"] == true;
            bool club = (bool?)options?["ContainsClubData"] == true;
            Console.WriteLine($"shot {message["ShotNumber"]}: {options?.ToString(Formatting.None)}"
                + (ball ? $"\n  ball {message["BallData"]?.ToString(Formatting.None)}" : string.Empty)
                + (club ? $"\n  club {message["ClubData"]?.ToString(Formatting.None)}" : string.Empty));

            bool busy = false;
            lock (m_Lock)
            {
                if (ball && m_Busy > 0)
                {
                    m_Busy--;
                    busy = true;
                }
            }
            if (ball)
            {
                Send(busy ? 501 : 200, busy ? "GSPro not ready for ball data" : "Ball Data received");
            }
        }
    }

    public static class Program
    {
        // Arguments: [PORT (921)].
        public static void Main(string[] args)
        {
            using OpenConnectServer server = new OpenConnectServer(args.Length > 0 ? int.Parse(args[0]) : 921);
            Console.WriteLine($"GSPro stand-in listening on 127.0.0.1:{server.Port}");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                server.Execute(line);
            }
        }
    }
}
