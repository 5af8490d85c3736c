using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// A line-based connection over UDP to one end point: every datagram is one MessageUDP with our
/// UniqueClientID. Received lines are queued by Received and handed out one at a time.
/// </summary>
public class ConnectionUDP : Connection {
    protected UdpClient     m_udpClient;
    protected IPEndPoint    m_endPoint;
    protected object        m_lockConnection = new object();
    protected Queue<string> m_receivedLines  = new Queue<string>();

    protected string m_strUniqueClientID;
    public string UniqueClientID {
        get { return m_strUniqueClientID; }
    }

    public ConnectionUDP(string strUniqueClientID, UdpClient udpClient, IPEndPoint endPoint) {
        m_strUniqueClientID = strUniqueClientID;
        m_udpClient         = udpClient;
        m_endPoint          = endPoint;
        m_eState            = EState.Connected;
    }

    public override string GetUniqueConnectionName() {
        return "ConnectionUDP#" + UniqueConnectionID;
    }

    /// <summary>
    /// Queues the line; later lines go to where it came from, as a peer that reconnected has a new port.
    /// </summary>
    public void Received(MessageUDP messageUdp, IPEndPoint endPoint) {
        lock (m_lockConnection) {
            m_endPoint = endPoint;
            m_receivedLines.Enqueue(messageUdp.Line);
        }
    }

    public bool HaveReadyMessages() {
        lock (m_lockConnection) {
            return m_receivedLines.Count > 0;
        }
    }

    public override string BlockToReadLine(int nMiliseconds) {
        lock (m_lockConnection) {
            return (m_receivedLines.Count > 0) ? m_receivedLines.Dequeue() : string.Empty;
        }
    }

    /// <summary>
    /// A socket error (the peer's port refused us) leaves the connection Reconnecting.
    /// </summary>
    public override void WriteLine(string strLine) {
        byte[] bytes = Encoding.ASCII.GetBytes(new MessageUDP(UniqueClientID, strLine).Data);
        lock (m_lockConnection) {
            try {
                m_udpClient.Client.SendTo(bytes, m_endPoint);
            }
            catch (SocketException) {
                m_eState = EState.Reconnecting;
            }
        }
    }

    /// <summary>
    /// A Reconnecting connection opens its socket to the end point again.
    /// </summary>
    public override void Reconnect() {
        lock (m_lockConnection) {
            if (m_eState == EState.Reconnecting) {
                m_udpClient.Close();
                m_udpClient = new UdpClient();
                m_udpClient.Connect(m_endPoint);
                m_eState    = EState.Connected;
            }
        }
    }

    public override void Disconnect() {
        lock (m_lockConnection) {
            m_udpClient.Close();
            m_eState = EState.Disconnected;
        }
    }
}
