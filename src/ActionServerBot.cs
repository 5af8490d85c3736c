/*
 * Joins an action server as one side and, once the match starts, replays that side's recorded
 * gameplay lines at their logged times instead of reacting to the game. The flow mirrors the
 * regular client: connect, handshake, wait for an opponent, then play, with a driver coroutine
 * advancing each phase routine once per frame. Here, though, state belongs to each instance, the
 * link is a plain TCP stream, and reads go through an asynchronous ReadLine delegate. The
 * recording is loaded once per side into a static cache and copied into each bot, whose copy is
 * consumed as lines are sent. Playing ends when the copy is empty.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System;
using System.Collections.Generic;     // NOTE: mainly used for Dictionary<.,.>!
using System.Net.Sockets;

public class ActionServerBot {
    public enum EState {
        Undefined,
        Connecting,
        Initializing,
        WaitingForOpponent,
        Playing,
        Finished
    }
    /// <summary>
    /// Per instance, unlike the regular client, so each bot tracks its own phase.
    /// </summary>
    protected EState m_eState = EState.Undefined;
    public EState State {
        get { return m_eState; }
    }

    protected bool     m_bStartCoRoutime = true;

    protected TcpClient m_tcpClient      = null;

    protected Game    m_game = null;

    protected ESide   m_eSide = ESide.Undefined;

    /// <summary>
    /// Wraps StreamReader.ReadLine so BlockToReadLine can start it with BeginInvoke and poll the
    /// result instead of blocking a frame.
    /// </summary>
    protected delegate string ReadLineDelegate();
    protected StreamWriter    m_streamWriter        = null;
	protected StreamReader    m_streamReader        = null;
	/// <summary>
	/// The read that is in flight; BlockToReadLine starts a new one as soon as this one completes,
	/// so at most one read is pending.
	/// </summary>
	protected IAsyncResult    m_asyncResultHandler  = null;
	protected ReadLineDelegate m_readlineDelegate    = null;

    // confirmation CancelIsLocked
    protected bool            m_bAllowSendCancelLockConfirmation = false;
    protected bool            m_bSendCancelLockConfirmation      = false;

    protected DateTime        m_lastTimeSentData;

    protected bool            m_bPlaying = false;
    public bool               Playing {
        get { return m_bPlaying; }
        set { m_bPlaying = value; }
    }

    protected DateTime        m_timeWhenCancelWasDisabled = DateTime.MinValue;

    /// <summary>
    /// Set when "Start" arrives; packet times are compared against ticks elapsed since this moment.
    /// </summary>
    protected DateTime        m_timeGameplayStarted;
    protected DateTime        m_timeOfLastPing;

    protected bool            m_bStopCommunications = true;
    public bool               StopCommunications {
        get { return m_bStopCommunications; }
        set { m_bStopCommunications = value; }
    }

    /// <summary>
    /// One recorded line with its offset in DateTime ticks (100 nanoseconds each).
    /// </summary>
    protected struct SDataPacket {
        public long     m_nTicksSinceStart;
        public string   m_strLine;
        public SDataPacket(long nTicksSinceStart, string strLine) {
            m_nTicksSinceStart = nTicksSinceStart;
            m_strLine          = strLine;
        }
    }
    // NOTE: I do it this way so I don't load real file every time we want to play the same logs!
    protected static Dictionary<ESide, LinkedList<SDataPacket>> ms_allOriginalDataPackets = new Dictionary<ESide, LinkedList<SDataPacket>>();
    /// <summary>
    /// This bot's own copy, emptied from the front as lines are sent, so the shared cache stays
    /// whole for later loads.
    /// </summary>
    protected LinkedList<SDataPacket> m_allDataPackets = new LinkedList<SDataPacket>();

    public ActionServerBot(Game game, ESide eSide) {
        m_game = game;
        m_eSide = eSide;
    }

	/// <summary>
	/// Locks the writer so concurrent writes do not interleave; a failing write stops
	/// communications, and the send time is stamped even when there is no writer.
	/// </summary>
	public void SendData(string strData) {
		if (m_streamWriter != null) {
			lock (m_streamWriter) {
				try {
					m_streamWriter.WriteLine(strData);
				}
				catch (Exception) {
					m_bStopCommunications = true;
				}
			}
		}

        m_lastTimeSentData = DateTime.Now;
	}

	/// <summary>
	/// Loads the recording before starting the driver so the playing loop has packets to send; a
	/// missing or unreadable file throws here, before any connection is made.
	/// </summary>
	public void Start() {
		if (m_bStartCoRoutime) {
			m_bStartCoRoutime    = false;
			m_bStopCommunications = false;
            LoadAllDataPackets();
            m_game.SharedState.StartCoroutine(StartNetworkCoRoutine());
		}
	}

    /// <summary>
    /// The file holds pairs of lines: a tick count, then the data line to send. A pair starting
    /// with "25000000" yields a packet sent once 2.5 seconds of gameplay have passed. A tick line
    /// that is not a number makes Int64.Parse throw.
    /// </summary>
    public void LoadAllDataPackets() {
        // The side's entry is added only once the file is read whole. If reading throws, a later
        // call reads the file again.
        if (!ms_allOriginalDataPackets.ContainsKey(m_eSide)) {
            LinkedList<SDataPacket> dataPackets = new LinkedList<SDataPacket>();

            StreamReader sr = new StreamReader(GetLogFileName());
            try {
                while (!sr.EndOfStream) {
                    // Read SERVER time:
                    string ticksLine = sr.ReadLine();
                    long nTicksSinceStart = Int64.Parse(ticksLine);

                    // Read received line:
                    string strLine = sr.ReadLine();

                    dataPackets.AddLast( new SDataPacket(nTicksSinceStart, strLine) );
                }
            }
            finally {
                // Closed even when a bad tick line throws.
                sr.Close();
            }

            ms_allOriginalDataPackets.Add(m_eSide, dataPackets);
        }

        m_allDataPackets.Clear();
        // Rebuilds the copy from the cache on every call, discarding whatever this bot had left.
        foreach (SDataPacket original in ms_allOriginalDataPackets[m_eSide]) {
            m_allDataPackets.AddLast(new SDataPacket(original.m_nTicksSinceStart, original.m_strLine));
        }
    }

    /// <summary>
    /// Builds the log path from the platform and the side name.
    /// </summary>
    protected string GetLogFileName() {
        if (Platform.IsUnityStandaloneWin || Platform.IsUnityEditor) {
            return "C:/Temp/Logs/" + m_eSide.ToString() + "_Gameplay.txt";
        }
        else if (Platform.IsUnityAndroid) {
            return "sdcard/Logs/" + m_eSide.ToString() + "_Gameplay.txt";
        }
        return string.Empty;
    }

	protected void ReceivedMessage(string strMessage) {
	}

    /// <summary>
    /// Swallows every connect error and returns null, leaving the caller to retry.
    /// </summary>
    protected TcpClient TryConnectingToServer(string strServerIP) {
        TcpClient result = null;
        try {
            result = new TcpClient(strServerIP, Global.Consts.ActionServer.PortTCP);
        }
        catch (Exception) {
        }

        return result;
    }

    /// <summary>
    /// Waits for the main server to report action server info, as the regular client does, but
    /// connects to the fixed test address from Global.Consts. The loop also ends once the phase
    /// leaves Connecting, which a successful connect causes. On success it wraps the network stream
    /// in an auto-flushing writer and a reader; each failed attempt yields a three-second wait. If
    /// every attempt fails, it resets the server info and stops communications.
    /// </summary>
    public IEnumerator ConnectToActionServer() {
        MainServerCommunications.ActionServerInfo actionServerInfo = null;
        do {
            actionServerInfo = m_game.MainServerCommunications.GetActionServerInfo();
            if (actionServerInfo == null) {
                yield return new WaitForSeconds(Global.Consts.ActionServer.GetActionServerInfoDelay);
            }
        }
        while (actionServerInfo == null);

        int nAttempt  = 1;
        while (nAttempt <= Global.Consts.ActionServer.NumberOfConnectionAttempts && m_eState == EState.Connecting) {
            string strServerIP = Global.Consts.ActionServer.IP;	//	The action server's address for testing is a setting in Global.Consts.

            m_tcpClient = TryConnectingToServer(strServerIP);

			if (m_tcpClient != null && m_tcpClient.Connected) {
                // Create the streams used for communication.
                Stream stream          = m_tcpClient.GetStream();
                m_streamWriter         = new StreamWriter(stream);
                // AutoFlush sends each WriteLine at once instead of holding it in the writer's
                // buffer.
                m_streamWriter.AutoFlush = true;
                m_streamReader         = new StreamReader(stream);

                // Create the delegate object we will use to read lines on a separate thread.
                m_readlineDelegate     = m_streamReader.ReadLine;

                m_eState = EState.Initializing;
			}
            else {
                yield return new WaitForSeconds(3.0f);
                nAttempt++;
            }
        }

        if (m_tcpClient == null || !m_tcpClient.Connected) {
            // Server is probably dead - let's reset actionServerInfo...
            m_game.MainServerCommunications.ForceResetActionServerInfo();

			m_bStopCommunications = true;
			yield break;
		}
    }

	/// <summary>
	/// Same handshake order as the regular client, without the location lines, using this bot's
	/// side and a fixed password; afterwards it reads one line per frame until "OK".
	/// </summary>
	protected IEnumerator InitializeActionServer() {
		try {
			string strPublicID = m_game.SharedState.PlayerID;
			SendData("PublicID=" + strPublicID);
			
			string strOurSide = m_eSide == ESide.Order ? "Order" : "Chaos";
			SendData(strOurSide);
			
			// Just to be sure server will know complete shop info for each player -> send also this!
			string strShopData = m_game.SharedState.ItemManager.GetDataString();
			SendData("ShopData" + strOurSide + "=" + Global.Helper.ConvertStringToHex(strShopData));
			
			SendData("Version=" + Global.Consts.Version);
			
			string strPassword = "IamRobot";
			SendData("Password=" + strPassword);
		}
		catch (Exception) {
			m_bStopCommunications = true;
			yield break;
		}

		do {
			string strReceived = NonBlockingReadLine();
            if (strReceived.Equals("OK")) {
			    m_eState = EState.WaitingForOpponent;
            }
			else {
				yield return null;
			}
		}
		while (m_eState == EState.Initializing);
	}

    /// <summary>
    /// With zero milliseconds it only checks whether the pending read has finished; otherwise it
    /// waits up to that long. A finished read is collected, its wait handle closed and the next
    /// read started straight away, so no line is skipped between calls. A null result at end of
    /// stream becomes an empty string, which callers treat as no data. Any exception stops
    /// communications.
    /// </summary>
    public string BlockToReadLine(int nMiliseconds) {
		string strResult = string.Empty;

		try {
			// Only issue a new read request if there's no current one outstanding.  
			if (m_streamReader != null) {
				if (m_asyncResultHandler == null) {
                    m_asyncResultHandler = m_readlineDelegate.BeginInvoke(null, null);
                }

				bool bAsyncCompleted = (nMiliseconds == 0) ? m_asyncResultHandler.IsCompleted : m_asyncResultHandler.AsyncWaitHandle.WaitOne(nMiliseconds);
				if (bAsyncCompleted && m_asyncResultHandler.IsCompleted) {
					// Get the read result.  This could throw an exception if there was an error interacting with the server.
                    // So, we catch all exceptions and mark them as boolean so we could process them later...
					strResult            = m_readlineDelegate.EndInvoke(m_asyncResultHandler);

					m_asyncResultHandler.AsyncWaitHandle.Close();
					m_asyncResultHandler = m_readlineDelegate.BeginInvoke(null, null);

					if (strResult == null) {
						strResult = string.Empty;
					}
				}
			}
		}
		catch (Exception) {
			m_bStopCommunications = true;
		}

		return strResult;
	}

	protected string NonBlockingReadLine() {
		return BlockToReadLine(0);
	}

    /// <summary>
    /// Like the regular client, except that it answers LockCancel with both the acknowledgement and
    /// "CancelIsLocked" at once, and records when gameplay started.
    /// </summary>
    protected IEnumerator WaitForOpponent() {
        string strReceived = NonBlockingReadLine();
        if (strReceived.Equals("Start")) {
            m_timeGameplayStarted = DateTime.Now;
			m_eState = EState.Playing;
			yield break;
		}

		if (strReceived.Equals("Ping")) {
            m_timeOfLastPing = DateTime.Now;
            SendData("Pong");
		}

        if (strReceived.Equals("LockCancel")) {
            SendData("LockingCancel...");
            SendData("CancelIsLocked");
        }

        yield return null;
    }

    /// <summary>
    /// Sends at most one packet per call, the oldest, once the time since gameplay started passes
    /// its recorded ticks; if several are due, they go out on successive frames. For a packet at
    /// 10,000,000 ticks, a call 0.9 seconds in sends nothing, and the first call after 1 second
    /// sends it.
    /// </summary>
    protected void SendDataPackets() {
        // NOTE: we need to send imports strings at correct time (in order to fool server)
        if (m_allDataPackets.Count > 0) {
            SDataPacket packet = m_allDataPackets.First.Value;

            long nCurrTicksSinceStart = (DateTime.Now - m_timeGameplayStarted).Ticks;
            if (nCurrTicksSinceStart > packet.m_nTicksSinceStart) {
                SendData(packet.m_strLine);
                m_allDataPackets.RemoveFirst();
            }
        }
    }

    /// <summary>
    /// Each frame reads one line, sends any due packet and sends a keep-alive "Pong" when idle. It
    /// ends when the copy runs empty or the socket drops, then drops the reader, writer and read
    /// delegate and sets Finished.
    /// </summary>
    protected IEnumerator PlayingMainLoop() {
		m_bPlaying = true;
		while(m_bPlaying && m_tcpClient.Connected) {
            string strReceived = NonBlockingReadLine();
			if (strReceived.Length > 0 && !strReceived.StartsWith("Ping")) {
				ReceivedMessage(strReceived);
			}

            SendDataPackets();
            
            float fSecondsSinceLastSending = (float)(DateTime.Now - m_lastTimeSentData).TotalSeconds;
            if (fSecondsSinceLastSending > Global.Consts.ActionServer.MaxDelayToSendPing) {
                SendData("Pong");
            }

            // Updated after sending, so the loop ends on the frame the last packet goes out.
            m_bPlaying = (m_allDataPackets.Count > 0);

			yield return null;
		}

        m_asyncResultHandler = null;
        m_readlineDelegate   = null;

        m_streamWriter       = null;
        m_streamReader       = null;

        m_bPlaying           = false;

		m_eState = EState.Finished;
	}

	/// <summary>
	/// Same driver pattern as the regular client: each phase routine is advanced once per frame,
	/// with StopCommunications checked before every step. Stopping during a later phase closes the
	/// stream and the socket.
	/// </summary>
	protected IEnumerator StartNetworkCoRoutine() {
        // On these platforms the driver lets one frame pass before connecting.
        if (Platform.IsUnityMetro || Platform.IsUnityWP8) {
            yield return null;
        }

        m_tcpClient = null;
		m_eState    = EState.Connecting;
		while(m_eState == EState.Connecting) {
			var action = ConnectToActionServer();
			do {
				if (StopCommunications) {
					m_eState           = EState.Undefined;
					m_bStartCoRoutime  = true;
					yield break;
				}
				yield return null;
			}
			while (action.MoveNext());
		}

		while(m_eState == EState.Initializing) {
			var action = InitializeActionServer();
			do {
				if (StopCommunications) {
					// A dropped connection has no stream to close; Close below releases the socket.
					if (m_tcpClient.Connected) {
						m_tcpClient.GetStream().Close();
					}
					m_tcpClient.Close();
					m_tcpClient        = null;

					m_eState           = EState.Undefined;
					m_bStartCoRoutime  = true;
					yield break;
				}
				yield return null;
			}
			while (action.MoveNext());
		}

        m_timeOfLastPing = DateTime.Now;
        while (m_eState == EState.WaitingForOpponent) {
            var action = WaitForOpponent();
            do {
                // Server seems to be playing with us by not sending anything to us!
                // Send him message to force him to send back a "Pong"!
                float fTimeSinceLastPing = (float)(DateTime.Now - m_timeOfLastPing).TotalSeconds;
                if (fTimeSinceLastPing > Global.Consts.ActionServer.MaxTimeBetweenPings) {
                    m_game.MainServerCommunications.ForceResetActionServerInfo();
					m_bStopCommunications = true;
                }

                if (StopCommunications) {
                    if (m_tcpClient.Connected) {
                        m_tcpClient.GetStream().Close();
                    }
                    m_tcpClient.Close();
                    m_tcpClient        = null;

                    m_eState           = EState.Undefined;
                    m_bStartCoRoutime  = true;
                    yield break;
                }
                yield return null;
            }
            while (action.MoveNext());
        }

        while (m_eState == EState.Playing) {
			var action = PlayingMainLoop();
			do {
				if (StopCommunications) {
					if (m_tcpClient.Connected) {
						m_tcpClient.GetStream().Close();
					}
					m_tcpClient.Close();
					m_tcpClient        = null;

					m_eState           = EState.Undefined;
					m_bStartCoRoutime  = true;
					yield break;
				}
				yield return null;
			}
			while (action.MoveNext());
		}

		// Runs after playing has finished; the finally block resets the phase and the restart flag
		// even if closing throws.
		try {
			if (m_tcpClient.Connected) {
				m_tcpClient.GetStream().Close();
			}
			m_tcpClient.Close();
		}
		finally {
			m_eState           = EState.Finished;
			m_bStartCoRoutime  = true;
			m_tcpClient        = null;
		}
	}
}
