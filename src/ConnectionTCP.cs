using System;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// A line-based connection over TCP: lines end with a line break.
/// </summary>
public class ConnectionTCP : Connection {
    protected TcpClient     m_tcpClient;
    protected NetworkStream m_stream;
    protected string        m_strBuffer = string.Empty;
    protected byte[]        m_bytes     = new byte[4096];

    public ConnectionTCP(TcpClient tcpClient) {
        m_tcpClient = tcpClient;
        m_stream    = tcpClient.GetStream();
        m_eState    = EState.Connected;
    }

    public override string GetUniqueConnectionName() {
        return "ConnectionTCP#" + UniqueConnectionID;
    }

    /// <summary>
    /// Waits up to nMiliseconds for data only when no whole line is buffered; "" when none is. The
    /// peer closing the stream leaves the connection Disconnected.
    /// </summary>
    public override string BlockToReadLine(int nMiliseconds) {
        if (m_strBuffer.IndexOf('\n') < 0 && m_tcpClient.Client.Poll(nMiliseconds * 1000, SelectMode.SelectRead)) {
            int nRead = m_stream.Read(m_bytes, 0, m_bytes.Length);
            if (nRead == 0) {
                m_eState = EState.Disconnected;
            }
            m_strBuffer += Encoding.ASCII.GetString(m_bytes, 0, nRead);
        }

        int nLineEnd = m_strBuffer.IndexOf('\n');
        if (nLineEnd < 0) {
            return string.Empty;
        }
        string strLine = m_strBuffer.Substring(0, nLineEnd).TrimEnd('\r');
        m_strBuffer    = m_strBuffer.Substring(nLineEnd + 1);
        return strLine;
    }

    public override void WriteLine(string strLine) {
        byte[] bytes = Encoding.ASCII.GetBytes(strLine + "\n");
        m_stream.Write(bytes, 0, bytes.Length);
    }

    public override void Disconnect() {
        m_tcpClient.Close();
        m_eState = EState.Disconnected;
    }
}
