/// <summary>
/// One ASCII datagram: a head with the sender's UniqueClientID, then the line ("ID:line").
/// </summary>
public class MessageUDP {
    public const string HEAD_SEPARATOR = ":";

    protected string m_strUniqueClientID = string.Empty;
    public string UniqueClientID {
        get { return m_strUniqueClientID; }
    }

    protected string m_strLine = string.Empty;
    public string Line {
        get { return m_strLine; }
    }

    protected string m_strData;
    public string Data {
        get { return m_strData; }
    }

    public MessageUDP(string strData) {
        m_strData = strData;
        int nHeadEnd = strData.IndexOf(HEAD_SEPARATOR);
        if (nHeadEnd >= 0) {
            m_strUniqueClientID = strData.Substring(0, nHeadEnd);
            m_strLine           = strData.Substring(nHeadEnd + HEAD_SEPARATOR.Length);
        }
    }

    public MessageUDP(string strUniqueClientID, string strLine) : this(strUniqueClientID + HEAD_SEPARATOR + strLine) {
    }

    /// <summary>
    /// A unique client identifier is at least 8 chars long.
    /// </summary>
    public bool IsValid() {
        return m_strUniqueClientID.Length >= 8;
    }
}
