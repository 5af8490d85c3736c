/*
 * Runs the client side of a match with the action server as a Unity coroutine state machine.
 * StartNetworkCoRoutine moves through connecting, handshake, waiting for an opponent and playing,
 * driving each phase with a nested enumerator that it advances once per frame. The phase and the
 * "may start" flag are static, so all instances share one session state. While playing, game lines
 * are queued under a lock and drained by GetReceivedData, and SendData writes straight to the
 * Connection. Any failure sets m_bStopCommunications, which the driver checks every frame to
 * disconnect, reset the phase to Undefined and allow a new Start.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using Debug = UnityEngine.Debug;

public class ActionServer {
    public enum EState {
        Undefined,
        Connecting,
        Initializing,
        WaitingForOpponent,
        Playing,
        Finished
    }

    /// <summary>
    /// Static, so every instance sees the same phase; only StartNetworkCoRoutine and the phase
    /// routines it drives change it.
    /// </summary>
    protected static EState ms_eState = EState.Undefined;
    public static EState State {
        get { return ms_eState; }
    }

    /// <summary>
    /// Guards Start against launching a second session; it is set false when one starts and back to
    /// true on every exit path of StartNetworkCoRoutine.
    /// </summary>
    protected static bool ms_bStartCoRoutime = true;
    public static bool StartCoRoutime {
        get { return ms_bStartCoRoutime; }
    }

    protected Game               m_game                  = null;
    protected Connection         m_connection            = null;

    protected StreamWriter       m_logStream             = null;

    // confirmation CancelIsLocked
    protected bool               m_bAllowSendCancelLockConfirmation = false;
    /// <summary>
    /// Set by ConfirmCancelIsLocked only after a LockCancel from the server armed the allow flag,
    /// and cleared once WaitForOpponent has sent "CancelIsLocked", so each LockCancel yields at
    /// most one confirmation.
    /// </summary>
    protected bool               m_bSendCancelLockConfirmation      = false;

    /// <summary>
    /// Stamped on every SendData call, even when nothing is written; PlayingMainLoop compares it
    /// with MaxDelayToSendPing to decide when to send a keep-alive "Pong".
    /// </summary>
    protected DateTime           m_lastTimeSentData;

    /// <summary>
    /// Guards m_strReceivedData, which ReceivedMessage appends to and GetReceivedData swaps out.
    /// </summary>
    protected object             m_lockReceivedData      = new object();
    protected string             m_strReceivedData       = String.Empty;

    protected bool               m_bPlaying              = false;
    public   bool               Playing {
        get { return m_bPlaying; }
        set { m_bPlaying = value; }
    }

    /// <summary>
    /// Reset when waiting starts and on each "Ping"; if more than MaxTimeBetweenPings seconds pass
    /// without one, the wait is abandoned.
    /// </summary>
    protected System.DateTime    m_timeOfLastPing;

    /// <summary>
    /// DateTime.MinValue keeps cancel enabled until the first LockCancel arrives.
    /// </summary>
    protected DateTime           m_timeWhenCancelWasDisabled = DateTime.MinValue;

    /// <summary>
    /// Starts true, so nothing counts as running until Start clears it; every error path sets it,
    /// and the driver tears the session down on its next frame.
    /// </summary>
    protected bool               m_bStopCommunications   = true;
    public   bool               StopCommunications {
        get { return m_bStopCommunications; }
        set { m_bStopCommunications = value; }
    }

    public ActionServer(Game game) {
        m_game = game;
    }

    public static bool IsWaitingForOpponent() {
        return ms_eState == EState.WaitingForOpponent;
    }

    /// <summary>
    /// True once more than LockCancelDuration seconds have passed since the last LockCancel; with a
    /// duration of 10, a LockCancel received 12 seconds ago gives 12 &gt; 10, so cancel is allowed
    /// again.
    /// </summary>
    public bool IsCancelEnabled() {
        return (DateTime.Now - m_timeWhenCancelWasDisabled).TotalSeconds > Global.Consts.ActionServer.LockCancelDuration;
    }

    /// <summary>
    /// Has effect only after a LockCancel set the allow flag, and it consumes that flag, so
    /// repeated calls send one confirmation; the send itself happens on WaitForOpponent's next
    /// step.
    /// </summary>
    public void ConfirmCancelIsLocked() {
        if (m_bAllowSendCancelLockConfirmation) {
            m_bAllowSendCancelLockConfirmation = false;
            m_bSendCancelLockConfirmation      = true;
        }
    }

    /// <summary>
    /// Returns every line queued since the last call, joined by NetworkManager.COMMAND_SEPARATOR,
    /// and empties the queue in the same locked step so no line is returned twice or lost between
    /// the read and the reset. An empty string means nothing arrived.
    /// </summary>
    public string GetReceivedData() {
        string strResult = string.Empty;

        lock (m_lockReceivedData) {
            strResult          = m_strReceivedData;
            m_strReceivedData  = String.Empty;
        }

        return strResult;
    }

    /// <summary>
    /// Drops the line when not connected; a write failure stops communications instead of throwing
    /// to the caller.
    /// </summary>
    public void SendData(string strData) {
        if (IsConnectedToServer()) {
            try {
                m_connection.WriteLine(strData);
            }
            catch(Exception e) {
                if (Global.Consts.DetailedLogs) {
                    Global.LogExceptionInfo(e, "SendData");
                    Global.Log("StopCommunications...");
                }
                m_bStopCommunications = true;
            }
        }

        // Stamped even when the write was skipped or failed, so the keep-alive timer restarts
        // either way.
        m_lastTimeSentData = DateTime.Now;
    }

    /// <summary>
    /// Logs a separator with the level time once a second, forever; the static flag lets Start
    /// launch it at most once.
    /// </summary>
    protected IEnumerator DebugEverySecond() {
        for(;;) {
            if (Global.Consts.DetailedLogs) {
                Global.Log("[" + Time.timeSinceLevelLoad + "] =======================================================================");
            }
            yield return new WaitForSeconds(1.0f);
        }
    }

    protected static bool ms_bStartDebugLogEverySecond = true;

    /// <summary>
    /// Both coroutines run on SharedState's MonoBehaviour. m_bStopCommunications must be cleared
    /// before the driver starts, because the driver checks it on its first frame and would
    /// otherwise stop at once.
    /// </summary>
    public void Start() {
        if (ms_bStartCoRoutime) {
            ms_bStartCoRoutime       = false;
            m_bStopCommunications    = false;
            m_game.SharedState.StartCoroutine(StartNetworkCoRoutine());
        }

        if (ms_bStartDebugLogEverySecond && Global.Consts.DetailedLogs) {
            m_game.SharedState.StartCoroutine(DebugEverySecond());
            ms_bStartDebugLogEverySecond = false;
        }
    }

    /// <summary>
    /// Appends under the lock and puts the separator only between lines, so "A" then "B" queue as
    /// "A", separator, "B", with no leading separator.
    /// </summary>
    protected void ReceivedMessage(string strMessage) {
        lock (m_lockReceivedData) {
            if (m_strReceivedData.Length == 0) {
                m_strReceivedData = strMessage;
            }
            else {
                m_strReceivedData = m_strReceivedData + NetworkManager.COMMAND_SEPARATOR + strMessage;
            }
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the socket cannot be created or connected; for UDP,
    /// Connect only fixes the default remote end point.
    /// </summary>
    protected UdpClient TryConnectingToServerViaUDP(IPEndPoint serverEndPoint) {
        UdpClient result = null;
        try {
            if (Global.Consts.DetailedLogs) {
                Global.Log("Try to connect via UDP to: " + serverEndPoint.ToString());
            }

            result = new UdpClient();

            result.Connect(serverEndPoint);
        }
        catch(Exception e) {
            if (Global.Consts.DetailedLogs) {
                Global.LogExceptionInfo(e, "TryConnectingToServerViaUDP");
            }
            result = null;
        }

        return result;
    }

    /// <summary>
    /// Leaves m_connection unchanged when no UDP client could be made, so callers check it for
    /// null. IPAddress.Parse throws on a malformed PublicIP, and that exception is not caught here.
    /// </summary>
    protected void CreateConnectionToServerViaUDP(MainServerCommunications.ActionServerInfo actionServerInfo) {
        string strServerIP = actionServerInfo.PublicIP;

        IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Parse(strServerIP), Global.Consts.ActionServer.PortUDP);
        UdpClient udpClient       = TryConnectingToServerViaUDP(serverEndPoint);
        if (udpClient != null) {
            // Unique client identifier must be at least 8 chars long!
            string strUniqueClientID = Global.Helper.GetMd5Sum(m_game.SharedState.PlayerID + DateTime.UtcNow.ToString());
            m_connection = new ClientConnectionUDP(strUniqueClientID, udpClient, serverEndPoint);
        }
    }

    /// <summary>
    /// Returns null when the connection attempt throws; the caller also checks Connected.
    /// </summary>
    protected TcpClient TryConnectingToServerViaTCP(string strServerIP) {
        TcpClient result = null;
        try {
            result = new TcpClient(strServerIP, Global.Consts.ActionServer.PortTCP);
        }
        catch(Exception e) {
            if (Global.Consts.DetailedLogs) {
                Global.LogExceptionInfo(e, "TryConnectingToServerViaTCP");
            }
        }

        return result;
    }

    protected void CreateConnectionToServerViaTCP(MainServerCommunications.ActionServerInfo actionServerInfo) {
        TcpClient tcpClient = TryConnectingToServerViaTCP(actionServerInfo.PublicIP);
        if (tcpClient != null && tcpClient.Connected) {
            m_connection = new ConnectionTCP(tcpClient);
        }
    }

    /// <summary>
    /// First polls the main server until it returns action server info, then tries up to
    /// NumberOfConnectionAttempts UDP connections. Success moves the phase to Initializing. If
    /// every attempt fails, it resets the cached info so a later session asks for fresh info, and
    /// stops communications, leaving the phase at Connecting for the driver to reset.
    /// </summary>
    public IEnumerator ConnectToActionServer() {
        MainServerCommunications.ActionServerInfo actionServerInfo = null;
        do {
            if (Global.Consts.DetailedLogs) {
                Global.Log("Trying to get ActionServerInfo...");
            }
            actionServerInfo = m_game.MainServerCommunications.GetActionServerInfo();
            if (actionServerInfo == null) {
                yield return new WaitForSeconds(Global.Consts.ActionServer.GetActionServerInfoDelay);
            }
        }
        while (actionServerInfo == null);

        // Try to connect via UDP.
        int nAttempt  = 1;
        while (nAttempt <= Global.Consts.ActionServer.NumberOfConnectionAttempts) {
            if (Global.Consts.DetailedLogs) {
                Global.Log("Connection attempt no.:" + nAttempt);
            }

            CreateConnectionToServerViaUDP(actionServerInfo);

            if(m_connection != null && m_connection.State == Connection.EState.Connected) {
                break;
            }

            yield return new WaitForSeconds(Global.Consts.ActionServer.DelayToRequestAgainActionServerInfo);

            nAttempt++;
        }

        if (m_connection == null || m_connection.State != Connection.EState.Connected) {
            // Server is probably dead - let's reset actionServerInfo...
            m_game.MainServerCommunications.ForceResetActionServerInfo();

            if (Global.Consts.DetailedLogs) {
                Global.Log("ConnectToActionServer() failed...");
                Global.Log("StopCommunications...");
            }
            m_bStopCommunications = true;
            yield break;
        }
        else {
            ms_eState = EState.Initializing;
        }
    }

    /// <summary>
    /// Sends the handshake lines in a fixed order: PublicID, side name, that side's shop data as
    /// hex, version, location for a Global game, then the password line, which is sent even when
    /// empty. It then reads one line per frame and discards everything until "OK", which moves the
    /// phase to WaitingForOpponent. If building or sending the handshake throws, communications
    /// stop before any reading.
    /// </summary>
    protected IEnumerator InitializeActionServer() {
        try {
            string strPublicID = m_game.SharedState.PlayerID;
            SendData("PublicID=" + strPublicID);

            string strOurSide = m_game.SharedState.Side == ESide.Order ? "Order" : "Chaos";
            SendData(strOurSide);

            // Just to be sure server will know complete shop info for each player -> send also this!
            string strShopData = m_game.SharedState.ItemManager.GetDataString();
            SendData("ShopData" + strOurSide + "=" + Global.Helper.ConvertStringToHex(strShopData));

            SendData("Version=" + Global.Consts.Version);

            // NetworkTransfer - When using Global game type, country of location should be also sent!
            if (m_game.SharedState.MultiplayerGameType == EMultiplayerGameType.Global) {
                SendData("Country=" + m_game.SharedState.LastKnownDeviceLocationCountry);

                SendData("City=" + m_game.SharedState.LastKnownDeviceLocationCity);
            }

            // If not using private password, keep this line empty!
            string strPassword = m_game.SharedState.UsePrivatePassword ? m_game.SharedState.PrivatePassword : string.Empty;
            SendData("Password=" + strPassword);
        }
        catch (Exception e) {
            if (Global.Consts.DetailedLogs) {
                Global.LogExceptionInfo(e, "InitializeActionServer");
                Global.Log("StopCommunications...");
            }
            m_bStopCommunications = true;
            yield break;
        }

        do {
            string strReceived = NonBlockingReadLine();
            if (strReceived.Equals("OK")) {
                ms_eState = EState.WaitingForOpponent;
            }
            else {
                yield return null;
            }
        }
        while (ms_eState == EState.Initializing);
    }

    /// <summary>
    /// Returns an empty string both when no line is ready and when not connected, so callers cannot
    /// tell these apart from the result. A connection in the Reconnecting state is asked to
    /// reconnect first. Exceptions stop communications and also yield an empty string.
    /// </summary>
    public string BlockToReadLine(int nMiliseconds) {
        string strResult = string.Empty;

        try {
            if (IsReconnectingToServer()) {
                m_connection.Reconnect();
            }
            if (IsConnectedToServer()) {
                strResult = m_connection.BlockToReadLine(nMiliseconds);
            }
        }
        catch (Exception e) {
            if (Global.Consts.DetailedLogs) {
                Global.LogExceptionInfo(e, "BlockToReadLine");
                Global.Log("StopCommunications...");
            }
            m_bStopCommunications = true;
        }

        return strResult;
    }

    /// <summary>
    /// Any exception while reading the connection state counts as not connected.
    /// </summary>
    public bool IsConnectedToServer() {
        try {
            return m_connection != null && m_connection.State == Connection.EState.Connected;
        }
        catch {
            return false;
        }
    }

    public bool IsReconnectingToServer() {
        try {
            return m_connection != null && m_connection.State == Connection.EState.Reconnecting;
        }
        catch {
            return false;
        }
    }

    /// <summary>
    /// A zero timeout makes the connection return only what it already has.
    /// </summary>
    protected string NonBlockingReadLine() {
        return BlockToReadLine(0);
    }

    /// <summary>
    /// Handles one line per call and yields once; the driver re-creates it every frame while the
    /// phase is WaitingForOpponent. "Start" switches to Playing, "Ping" refreshes the liveness time
    /// and is answered with "Pong", and "LockCancel" is acknowledged, records when cancel was
    /// disabled and arms the confirmation.
    /// </summary>
    protected IEnumerator WaitForOpponent() {
        string strReceived = NonBlockingReadLine();
        if (strReceived.Equals("Start")) {
            if (Global.Consts.DetailedLogs) {
                Global.Log("Received Start from server.");
            }

            ms_eState = EState.Playing;
            yield break;
        }

        if (strReceived.Equals("Ping")) {
            m_timeOfLastPing = DateTime.Now;
            SendData("Pong");
        }

        if (strReceived.Equals("LockCancel")) {
            SendData("LockingCancel...");
            m_bAllowSendCancelLockConfirmation = true;
            m_timeWhenCancelWasDisabled        = DateTime.Now;
        }

        // Sent on the step after ConfirmCancelIsLocked, whatever line arrived on that step.
        if (m_bSendCancelLockConfirmation) {
            SendData("CancelIsLocked");
            m_bSendCancelLockConfirmation = false;
        }

        yield return null;
    }

    /// <summary>
    /// Runs until Playing is set false from outside, or until the connection is neither connected
    /// nor reconnecting. It then sets the phase to Finished so the driver leaves its playing loop.
    /// </summary>
    protected IEnumerator PlayingMainLoop() {
        m_bPlaying = true;
        while(m_bPlaying && (IsConnectedToServer() || IsReconnectingToServer())) {
            string strReceived = NonBlockingReadLine();
            // Pings are not queued for the game; any other nonempty line is.
            if (strReceived.Length > 0 && !strReceived.StartsWith("Ping")) {
                ReceivedMessage(strReceived);
            }

            float fSecondsSinceLastSending = (float)(DateTime.Now - m_lastTimeSentData).TotalSeconds;
            // Keep-alive: if the limit were 2 seconds and the last send was 2.5 seconds ago, a
            // "Pong" goes out and SendData restarts the timer.
            if (fSecondsSinceLastSending > Global.Consts.ActionServer.MaxDelayToSendPing) {
                SendData("Pong");
            }

            yield return null;
        }
        m_bPlaying = false;

        ms_eState = EState.Finished;
    }

    /// <summary>
    /// Each phase loop creates its routine and advances it with MoveNext once per frame. This loop
    /// yields null itself and never passes on the routine's Current, so the routine's own yields
    /// only mark where it pauses for a frame. StopCommunications is checked before every step, and
    /// the later phases also disconnect and drop the connection there. When a routine ends without
    /// changing the phase, the while loop starts it again.
    /// </summary>
    protected IEnumerator StartNetworkCoRoutine() {
        // Cleared first so the success checks in ConnectToActionServer cannot see a connection
        // left from an earlier session.
        m_connection = null;
        ms_eState    = EState.Connecting;
        while(ms_eState == EState.Connecting) {
            var action = ConnectToActionServer();
            do {
                if (StopCommunications) {
                    ms_eState               = EState.Undefined;
                    ms_bStartCoRoutime      = true;
                    yield break;
                }
                yield return null;
            }
            while (action.MoveNext());
        }

        while(ms_eState == EState.Initializing) {
            var action = InitializeActionServer();
            do {
                if (StopCommunications) {
                    m_connection.Disconnect();
                    m_connection       = null;

                    ms_eState          = EState.Undefined;
                    ms_bStartCoRoutime = true;
                    yield break;
                }
                yield return null;
            }
            while (action.MoveNext());
        }

        // Starts the ping timer, so the wait allows MaxTimeBetweenPings seconds for the first
        // Ping.
        m_timeOfLastPing = DateTime.Now;
        while (ms_eState == EState.WaitingForOpponent) {
            var action = WaitForOpponent();
            do {
                // Server seems to be playing with us by not sending anything to us!
                // Send him message to force him to send back a "Pong"!
                float fTimeSinceLastPing = (float)(DateTime.Now - m_timeOfLastPing).TotalSeconds;
                // Checked each frame before StopCommunications, so a silent server ends the
                // session in that same frame.
                if (fTimeSinceLastPing > Global.Consts.ActionServer.MaxTimeBetweenPings) {
                    m_game.MainServerCommunications.ForceResetActionServerInfo();
                    if (Global.Consts.DetailedLogs) {
                        Global.Log("Time since last ping is too long...");
                        Global.Log("StopCommunications...");
                    }
                    m_bStopCommunications = true;
                }

                if (StopCommunications) {
                    m_connection.Disconnect();
                    m_connection       = null;

                    ms_eState          = EState.Undefined;
                    ms_bStartCoRoutime = true;
                    yield break;
                }
                yield return null;
            }
            while (action.MoveNext());
        }

        while (ms_eState == EState.Playing) {
            var action = PlayingMainLoop();
            do {
                if (StopCommunications) {
                    m_connection.Disconnect();
                    m_connection       = null;

                    ms_eState          = EState.Undefined;
                    ms_bStartCoRoutime = true;
                    yield break;
                }
                yield return null;
            }
            while (action.MoveNext());
        }

        // Reached after PlayingMainLoop sets Finished; the finally block makes the session
        // restartable even if Disconnect throws.
        try {
            m_connection.Disconnect();
        }
        finally {
            ms_eState          = EState.Finished;
            ms_bStartCoRoutime = true;
            m_connection       = null;
        }
    }
}
