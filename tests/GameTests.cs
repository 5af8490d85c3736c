/*
 * Integration tests that drive the game one frame at a time through Host.Frame and check the
 * action-server client, the main-server lookup and the camera's ambient tint. Frames is the shared
 * driver: it polls a condition after every frame until a deadline. StopClient is the shared
 * teardown that stops a running client. The match test redirects console output into a buffer so
 * it can assert on logged text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

public class GameTests {
    // Runs frames until the condition holds, for at most the given seconds.
    static bool Frames(Func<bool> until, double fSeconds = 10) {
        // The condition is tested after each frame, 5 ms apart. A deadline of zero runs no frame
        // at all, and the result is false.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < fSeconds; Thread.Sleep(5)) {
            Host.Frame();
            if (until()) {
                return true;
            }
        }
        return false;
    }

    static void StopClient(Game game) {
        // Setting the flag alone does nothing; the following frame is what makes the client stop,
        // after which its state is expected back at Undefined.
        game.ActionServer.StopCommunications = true;
        Host.Frame();
        Assert.Equal(ActionServer.EState.Undefined, ActionServer.State);
        Assert.True(ActionServer.StartCoRoutime);
    }

    [Fact]
    public void MatchAgainstTheRecordedBot() {
        string strLog = "C:/Temp/Logs/Chaos_Gameplay.txt";
        string[] lines = { "Spawn=Knight;3;1", "Move=Knight;4;1", "EndTurn" };
        Directory.CreateDirectory(Path.GetDirectoryName(strLog));
        File.Delete(strLog);
        TextWriter console = Console.Out;
        var output = new StringWriter();
        // The buffer is wrapped synchronized so that writes from any thread are serialized. That
        // keeps the later Contains checks on complete text.
        Console.SetOut(TextWriter.Synchronized(output));
        try {
            using (new StandInServers()) {
                // A bot whose log is missing fails on Start.
                Game game = Example.LoadScene(ESide.Order, ESide.Chaos);
                Host.Frame();
                StopClient(game);
                Assert.Equal(ActionServerBot.EState.Undefined, game.ActionServerBot.State);
                Assert.Contains("FileNotFoundException", output.ToString());

                // The bot log alternates numeric lines with the three recorded commands.
                File.WriteAllLines(strLog, new[] { "1000000", lines[0], "2000000", lines[1], "3000000", lines[2] });
                game = Example.LoadScene(ESide.Order, ESide.Chaos);
                Assert.True(Frames(() => ActionServer.IsWaitingForOpponent()));
                Assert.True(Frames(() => !game.ActionServer.IsCancelEnabled()));
                // The lock message must not appear until ConfirmCancelIsLocked is called. This
                // shows that the confirmation, not the lock itself, produces it.
                Assert.DoesNotContain("Order > CancelIsLocked", output.ToString());
                game.ActionServer.ConfirmCancelIsLocked();
                Assert.True(Frames(() => ActionServer.State == ActionServer.EState.Playing));
                Assert.Contains("Order > CancelIsLocked", output.ToString());

                string strReceived = "";
                Func<bool> receivedAll = () => {
                    string strData = game.ActionServer.GetReceivedData();
                    // A separator is added only when both sides are non-empty, so empty polls
                    // leave no stray separators. For example, "" then "Spawn…" gives "Spawn…", and
                    // a following "" leaves it unchanged.
                    strReceived += (strReceived.Length > 0 && strData.Length > 0 ? NetworkManager.COMMAND_SEPARATOR : "") + strData;
                    return game.ActionServerBot.State == ActionServerBot.EState.Finished &&
                           strReceived.Split(new[] { NetworkManager.COMMAND_SEPARATOR }, StringSplitOptions.None).Length >= lines.Length;
                };
                Assert.True(Frames(receivedAll));
                // Nothing more, nothing twice.
                Frames(() => { receivedAll(); return false; }, 0.3);
                Assert.Equal(string.Join(NetworkManager.COMMAND_SEPARATOR, lines), strReceived);
                StopClient(game);
            }
        }
        finally {
            // The console is restored in finally, so a failed assertion does not leave later tests
            // writing into the buffer.
            Console.SetOut(console);
        }
    }

    [Fact]
    public void WithoutMainServerTheClientPollsUntilStoppedAndStartsAgain() {
        Game game = Example.LoadScene(ESide.Order, ESide.Undefined);
        // With no main server answering, 1.5 s of frames must leave the client still Connecting.
        Frames(() => false, 1.5);
        Assert.Equal(ActionServer.EState.Connecting, ActionServer.State);
        StopClient(game);
        game.ActionServer.Start();
        Assert.Equal(ActionServer.EState.Connecting, ActionServer.State);
        StopClient(game);
    }

    [Fact]
    public void ForceResetActionServerInfoAsksTheMainServerAgain() {
        // The listener takes the configured main-server address so that MainServerCommunications
        // connects to it.
        var mainServer = new TcpListener(IPAddress.Parse(Global.Consts.MainServer.IP), Global.Consts.MainServer.Port);
        mainServer.Start();
        int nRequests = 0;
        var communications = new MainServerCommunications();
        Func<string> ask = () => {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 5; Thread.Sleep(5)) {
                if (mainServer.Pending()) {
                    using (TcpClient tcpClient = mainServer.AcceptTcpClient()) {
                        var connection = new ConnectionTCP(tcpClient);
                        Assert.Equal("GetActionServerInfo", connection.BlockToReadLine(1000));
                        connection.WriteLine("PublicIP=127.0.0." + ++nRequests);
                    }
                }
                var info = communications.GetActionServerInfo();
                if (info != null) {
                    return info.PublicIP;
                }
            }
            return null;
        };
        try {
            string strFirst = ask();
            Assert.StartsWith("127.0.0.", strFirst);
            // A second call returns the same address without a new request.
            Assert.Equal(strFirst, communications.GetActionServerInfo().PublicIP);
            communications.ForceResetActionServerInfo();
            Assert.Null(communications.GetActionServerInfo());
            // After the reset, a new request must be made, which yields a different address.
            Assert.NotEqual(strFirst, ask());
        }
        finally {
            mainServer.Stop();
        }
    }

    [Fact]
    public void WarriorsCamTintsTheAmbientLightBySideEffectiveness() {
        Game game = Example.LoadScene(ESide.Order, ESide.Undefined);
        Host.Frame();
        var warriorsCam = GameObject.Find("Main Camera").GetComponent<WarriorsCam>();
        var ambient = new Color(0.2f, 0.4f, 0.6f, 1f);
        RenderSettings.ambientLight = ambient;
        // Order strength 3 against Chaos strength 1.
        var battle = new Battle { StrengthOrder = (FixedPoint)3f, StrengthChaos = (FixedPoint)1f };
        game.StageManager.StageCurrent = battle;

        warriorsCam.OnPreRender();
        // Before rendering, the ambient light is blended toward BestColor by 0.375 for this
        // battle. After rendering, it must equal the saved value exactly.
        Assert.Equal(Color.Lerp(ambient, warriorsCam.BestColor, 0.375f), RenderSettings.ambientLight);
        warriorsCam.OnPostRender();
        Assert.Equal(ambient, RenderSettings.ambientLight);

        game.StageManager.StageCurrent = new Stage();
        warriorsCam.OnPreRender();
        // A plain Stage gives a blend of 0.25.
        Assert.Equal(Color.Lerp(ambient, warriorsCam.BestColor, 0.25f), RenderSettings.ambientLight);
        warriorsCam.OnPostRender();
        StopClient(game);

        Assert.Equal(0.25f, battle.GetCombatEffectiveness(ESide.Chaos, false).ToFloat());
        Assert.Equal(0.25f, battle.GetCombatEffectiveness(ESide.Order, true).ToFloat());
        // A default Battle gives 0.5 for Order.
        Assert.Equal(0.5f, new Battle().GetCombatEffectiveness(ESide.Order, false).ToFloat());
    }
}
