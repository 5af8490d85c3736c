using UnityEngine;

/// <summary>
/// The game's root, on the object named "Game": creates the game's parts and starts the match.
/// </summary>
public class Game : MonoBehaviour {
    // The scene names the side of a bot that replays a recorded match; Undefined for none.
    public ESide BotSide = ESide.Undefined;

    protected SharedState              m_sharedState;
    public SharedState SharedState {
        get { return m_sharedState; }
    }

    protected MainServerCommunications m_mainServerCommunications;
    public MainServerCommunications MainServerCommunications {
        get { return m_mainServerCommunications; }
    }

    protected StageManager             m_stageManager;
    public StageManager StageManager {
        get { return m_stageManager; }
    }

    protected ActionServer             m_actionServer;
    public ActionServer ActionServer {
        get { return m_actionServer; }
    }

    protected ActionServerBot          m_actionServerBot;
    public ActionServerBot ActionServerBot {
        get { return m_actionServerBot; }
    }

    void Start() {
        m_sharedState              = GetComponent<SharedState>();
        m_mainServerCommunications = new MainServerCommunications();
        m_stageManager             = new StageManager();

        m_actionServer = new ActionServer(this);
        m_actionServer.Start();

        if (BotSide != ESide.Undefined) {
            m_actionServerBot = new ActionServerBot(this, BotSide);
            m_actionServerBot.Start();
        }
    }
}
