using UnityEngine;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Linq;

// UDP connection quality: http://en.wikipedia.org/wiki/Ping#Quality
// label	round trip time (ms)	maximum jitter (ms)
// Excellent	< 100	< 20
// Good	        100 - 200	20-50
// Acceptable	200 - 400	50-100
// Poor	> 400	> 100
// Bad	        N/A	N/A

// Packet loss:     excelent < 1%, good < 2%, acceptable < 5%, poor < 10%, bad >= 10%.

public class ClientConnectionUDP : ConnectionUDP {                  // Client side of connection made via UDP.
    protected IAsyncResult m_listenerAsyncResult = null;            // To check if HEAD packet has been received via asynchronous call...

    public ClientConnectionUDP(string strUniqueClientID, UdpClient udpClient, IPEndPoint clientEndPoint) : base(strUniqueClientID, udpClient, clientEndPoint) {
        // Client is connected at least via HEAD message...

        // Start listening for incomming messages to this client only (asynchronously)
        m_listenerAsyncResult = m_udpClient.BeginReceive(null, null);
    }

    /// <summary>
    /// After a successful reconnect a new receive is started, because the old pending one belongs
    /// to the previous socket state.
    /// </summary>
    public override void Reconnect() {
        base.Reconnect();

        if (m_eState == EState.Connected) {
            m_listenerAsyncResult = m_udpClient.BeginReceive(null, null);
        }
    }
    
    protected void CheckForNewMessages(int nMiliseconds) {
        bool bAsyncCompleted = false;
        try {
            // WaitOne with 0 returns at once, so IsCompleted also covers a receive that finished
            // without its handle being signalled.
            bAsyncCompleted = m_listenerAsyncResult.AsyncWaitHandle.WaitOne(nMiliseconds) || m_listenerAsyncResult.IsCompleted;
        }
        catch (Exception e) {
            if (Global.Consts.DetailedLogs) {
                Global.LogExceptionInfo(e, "CheckForNewMessages waiting for new messages.");
            }
            bAsyncCompleted = false;
        }

        if (bAsyncCompleted) {
            try {
                IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Any, 0);

                // IMPORTANT!!!
                // UDP maximum packet size = 512 bytes!
                // http://stackoverflow.com/questions/1098897/what-is-the-largest-safe-udp-packet-size-on-the-internet
                byte[] receivedBytes;
                try {
                    receivedBytes  = m_udpClient.EndReceive(m_listenerAsyncResult, ref clientEndPoint);
                }
                finally {
                    // The next receive is started before the data is parsed, even when this one
                    // failed, so a failed receive or a malformed datagram still leaves one pending.
                    m_listenerAsyncResult = m_udpClient.BeginReceive(null, null);
                }
                
                string strReceivedData = Encoding.ASCII.GetString(receivedBytes);
                MessageUDP messageUdp  = new MessageUDP(strReceivedData);

                if (Global.Consts.DetailedLogs) {
                    Global.Log("[" + Time.timeSinceLevelLoad + "] Received: '" + strReceivedData + "'");
                }

                // We only accept messages with right UniqueClientID!
                if (messageUdp.IsValid() && String.Equals(messageUdp.UniqueClientID, UniqueClientID)) {
                    Received(messageUdp, clientEndPoint);
                }
            }
            catch (Exception e) {
                if (Global.Consts.DetailedLogs) {
                    Global.LogExceptionInfo(e, "Critical UDP connection exception");
                }
            }
        }
    }

    protected bool HaveSomeDataViaUDP() {
        try {
            lock (m_lockConnection) {
                if (m_udpClient != null) {
                    return m_udpClient.Available > 0;
                }
            }
        }
        catch (Exception e) {
            if (Global.Consts.DetailedLogs) {
                Global.LogExceptionInfo(e, "HaveSomeDataViaUDP");
            }
        }

        return false;
    }

    /// <summary>
    /// Every datagram already in the socket is drained first without waiting. The wait only happens
    /// when nothing is queued, and then the base class hands out one line.
    /// </summary>
    public override string BlockToReadLine(int nMiliseconds) {
        // IMPORTANT!!!
        while (HaveSomeDataViaUDP()) {
            CheckForNewMessages(0);
        }

        if (!HaveReadyMessages()) {
            CheckForNewMessages(nMiliseconds);
        }

        return base.BlockToReadLine(0);
    }

    public override void Disconnect() {
        base.Disconnect();

        if (m_listenerAsyncResult != null) {
            try {
                m_listenerAsyncResult.AsyncWaitHandle.Close();
            }
            catch (Exception) {
            }
            finally {
                m_listenerAsyncResult = null;
            }
        }
    }
}
