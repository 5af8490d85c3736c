using System;
using System.Net.Sockets;

/// <summary>
/// Asks the main server which action server to use, on another thread, and keeps its answer.
/// </summary>
public class MainServerCommunications {
    public class ActionServerInfo {
        public string PublicIP;
    }

    protected delegate ActionServerInfo RequestDelegate();
    protected RequestDelegate  m_requestDelegate   = null;
    protected IAsyncResult     m_asyncResult       = null;
    protected ActionServerInfo m_actionServerInfo  = null;

    public MainServerCommunications() {
        m_requestDelegate = RequestActionServerInfo;
    }

    /// <summary>
    /// Null while no answer is kept: the first call sends the request, and a call after it is
    /// answered takes the answer (null again when the request failed, so the next call asks anew).
    /// </summary>
    public ActionServerInfo GetActionServerInfo() {
        if (m_actionServerInfo == null) {
            if (m_asyncResult == null) {
                m_asyncResult = m_requestDelegate.BeginInvoke(null, null);
            }
            else if (m_asyncResult.IsCompleted) {
                m_actionServerInfo = m_requestDelegate.EndInvoke(m_asyncResult);
                m_asyncResult      = null;
            }
        }
        return m_actionServerInfo;
    }

    /// <summary>
    /// Drops the kept answer, so the next GetActionServerInfo asks the main server again.
    /// </summary>
    public void ForceResetActionServerInfo() {
        m_actionServerInfo = null;
    }

    protected ActionServerInfo RequestActionServerInfo() {
        try {
            using (TcpClient tcpClient = new TcpClient(Global.Consts.MainServer.IP, Global.Consts.MainServer.Port)) {
                Connection connection = new ConnectionTCP(tcpClient);
                connection.WriteLine("GetActionServerInfo");
                string strAnswer = connection.BlockToReadLine(5000);
                if (strAnswer.StartsWith("PublicIP=")) {
                    ActionServerInfo result = new ActionServerInfo();
                    result.PublicIP = strAnswer.Substring("PublicIP=".Length);
                    return result;
                }
            }
        }
        catch (Exception e) {
            if (Global.Consts.DetailedLogs) {
                Global.LogExceptionInfo(e, "GetActionServerInfo");
            }
        }
        return null;
    }
}
