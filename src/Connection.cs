/*
 * Abstract base for a line-based link to a server. Subclasses supply reading with a timeout,
 * writing, disconnecting and, optionally, reconnecting. The base gives each instance a
 * process-wide ID and builds non-blocking and drain-all reads on top of BlockToReadLine.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;

public abstract class Connection {
    public enum EState {
        Initial,
        Connected,
        Reconnecting,
        Disconnected
    };

    public static int ms_nNextUniqueConnectionID = 1;
    protected static object ms_lock = new object();

    protected int   m_nUniqueConnectionID   = 0;
    public    int   UniqueConnectionID {
        get { return m_nUniqueConnectionID; }
    }

    protected EState m_eState = EState.Initial;
    public EState State {
        get { return m_eState; }
    }

    protected DateTime m_timeOfConnection = DateTime.UtcNow;

    public Connection() {
        lock (ms_lock) {
            // Incremented under a static lock so concurrent constructors never share an ID; the
            // first instance gets 1.
            m_nUniqueConnectionID = ms_nNextUniqueConnectionID++;
        }
        if (Global.Consts.DetailedLogs) {
            Global.Log("New " + GetUniqueConnectionName() + "!");
        }
    }

    public float GetSecondsSinceConnection() {
        return (float)(DateTime.UtcNow - m_timeOfConnection).TotalSeconds;
    }

    public abstract string GetUniqueConnectionName();

    public virtual void Reconnect() {
        return;
    }

    public abstract string BlockToReadLine(int nMiliseconds);

    public string NonBlockingReadLine() {
        return BlockToReadLine(0);
    }

    /// <summary>
    /// Yields lines until a read returns empty, so an empty line and a lack of data both end the
    /// sequence.
    /// </summary>
    public IEnumerable<string> AllReceivedLines() {
        while (true) {
            string strLine = NonBlockingReadLine();
            if (strLine.Length == 0) {
                yield break;
            }
            yield return strLine;
        }
    }

    public abstract void WriteLine(string strLine);

    public abstract void Disconnect();
}
