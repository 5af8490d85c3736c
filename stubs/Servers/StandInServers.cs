// STAND-IN for the game's servers, which are not rebuilt: the main server and one action server,
// listening on this machine only (the addresses and ports of Global.Consts). It speaks the line
// protocol that ActionServer and ActionServerBot expect, with the game's own connections.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class StandInServers : IDisposable {
    enum EState { Handshake, Waiting, Locking, Playing }

    class Player {
        public Connection Connection;
        public string     Side = string.Empty;
        public EState     State = EState.Handshake;
        public Player     Opponent;
        public bool       CancelIsLocked;
        public DateTime   TimeOfLastPing = DateTime.Now;
        public DateTime   TimeOfLockCancel;
    }

    static readonly string[] ms_notRelayed = { "Pong", "LockingCancel...", "CancelIsLocked" };

    TcpListener  m_mainServer = new TcpListener(IPAddress.Parse(Global.Consts.MainServer.IP), Global.Consts.MainServer.Port);
    TcpListener  m_tcpServer  = new TcpListener(IPAddress.Parse(Global.Consts.ActionServer.IP), Global.Consts.ActionServer.PortTCP);
    UdpClient    m_udpServer  = new UdpClient(new IPEndPoint(IPAddress.Parse(Global.Consts.ActionServer.IP), Global.Consts.ActionServer.PortUDP));
    List<Player> m_players    = new List<Player>();
    Dictionary<string, Player> m_playersUDP = new Dictionary<string, Player>();
    Thread       m_thread;
    volatile bool m_bRunning  = true;

    public StandInServers() {
        m_mainServer.Start();
        m_tcpServer.Start();
        m_thread = new Thread(Loop);
        m_thread.Start();
    }

    public void Dispose() {
        m_bRunning = false;
        m_thread.Join();
        m_mainServer.Stop();
        m_tcpServer.Stop();
        m_udpServer.Close();
    }

    static void Log(Player player, string strText) {
        Console.WriteLine("[servers] " + (player.Side.Length > 0 ? player.Side : player.Connection.GetUniqueConnectionName()) + " " + strText);
    }

    static void Send(Player player, string strLine) {
        Log(player, "< " + strLine);
        try {
            player.Connection.WriteLine(strLine);
        }
        catch (Exception e) {
            Log(player, "! " + e.Message);
        }
    }

    void Loop() {
        while (m_bRunning) {
            while (m_mainServer.Pending()) {
                using (TcpClient tcpClient = m_mainServer.AcceptTcpClient()) {
                    Connection connection = new ConnectionTCP(tcpClient);
                    if (connection.BlockToReadLine(1000) == "GetActionServerInfo") {
                        connection.WriteLine("PublicIP=" + Global.Consts.ActionServer.IP);
                    }
                }
            }
            while (m_tcpServer.Pending()) {
                m_players.Add(new Player { Connection = new ConnectionTCP(m_tcpServer.AcceptTcpClient()) });
            }
            while (m_udpServer.Available > 0) {
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                MessageUDP messageUdp = new MessageUDP(Encoding.ASCII.GetString(m_udpServer.Receive(ref endPoint)));
                if (!messageUdp.IsValid()) {
                    continue;
                }
                Player player;
                if (!m_playersUDP.TryGetValue(messageUdp.UniqueClientID, out player)) {
                    player = new Player { Connection = new ConnectionUDP(messageUdp.UniqueClientID, m_udpServer, endPoint) };
                    m_playersUDP.Add(messageUdp.UniqueClientID, player);
                    m_players.Add(player);
                }
                ((ConnectionUDP)player.Connection).Received(messageUdp, endPoint);
            }

            foreach (Player player in m_players.ToArray()) {
                Step(player);
            }
            Pair();
            Thread.Sleep(5);
        }
    }

    void Step(Player player) {
        foreach (string strLine in player.Connection.AllReceivedLines()) {
            Log(player, "> " + strLine);
            if (player.State == EState.Handshake) {
                if (strLine == "Order" || strLine == "Chaos") {
                    player.Side = strLine;
                }
                if (strLine.StartsWith("Password=")) {
                    Send(player, "OK");
                    player.State = EState.Waiting;
                }
            }
            else if (strLine == "CancelIsLocked") {
                player.CancelIsLocked = true;
            }
            else if (player.State == EState.Playing && Array.IndexOf(ms_notRelayed, strLine) < 0) {
                Send(player.Opponent, strLine);
            }
        }
        if (player.Connection.State == Connection.EState.Disconnected) {
            Log(player, "left");
            m_players.Remove(player);
            if (player.Opponent != null && player.Opponent.State == EState.Locking) {
                player.Opponent.State = EState.Waiting;
            }
            return;
        }

        DateTime now = DateTime.Now;
        // Pinged twice in each MaxTimeBetweenPings while it waits.
        if ((player.State == EState.Waiting || player.State == EState.Locking) &&
            (now - player.TimeOfLastPing).TotalSeconds > Global.Consts.ActionServer.MaxTimeBetweenPings / 2) {
            Send(player, "Ping");
            player.TimeOfLastPing = now;
        }
        if (player.State == EState.Locking && player.Opponent.State == EState.Locking &&
            ((player.CancelIsLocked && player.Opponent.CancelIsLocked) ||
             (now - player.TimeOfLockCancel).TotalSeconds > Global.Consts.ActionServer.LockCancelDuration)) {
            foreach (Player each in new Player[] { player, player.Opponent }) {
                Send(each, "Start");
                each.State = EState.Playing;
            }
        }
    }

    void Pair() {
        Player order = m_players.Find(p => p.State == EState.Waiting && p.Side == "Order");
        Player chaos = m_players.Find(p => p.State == EState.Waiting && p.Side == "Chaos");
        if (order != null && chaos != null) {
            order.Opponent = chaos;
            chaos.Opponent = order;
            foreach (Player each in new Player[] { order, chaos }) {
                Send(each, "LockCancel");
                each.State            = EState.Locking;
                each.TimeOfLockCancel = DateTime.Now;
            }
        }
    }

    /// <summary>
    /// Serves for the given seconds (default 60).
    /// </summary>
    static void Main(string[] args) {
        using (new StandInServers()) {
            Thread.Sleep(TimeSpan.FromSeconds(args.Length > 0 ? double.Parse(args[0]) : 60));
        }
    }
}
