using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

// The start's jobs, run as a user runs them: the main menu, the unit stand-in, the player's commands.
public class StartTests
{
    const string k_menu = "Canvas/MainMenu/";
    /// <summary>
    /// These are the menu buttons the tests expect to be locked while no compatible unit is
    /// connected.
    /// </summary>
    static readonly string[] k_unit_buttons = { "m_play_button", "m_challenge_button", "m_make_button", "m_files_button", "m_config_button", "m_settings_button", "m_mute_button" };

    [Fact]
    public void MenuWaitsForTheUnitThenConnectsAndSyncs()
    {
        using var run = new GameRun();
        Assert.True(run.Shows("Waiting for connection"));
        foreach (var button in k_unit_buttons)
            Assert.EndsWith("not-interactable", run.Line(k_menu + button));

        var unit = run.StartUnit();
        Assert.True(run.Shows("Connected to HomeNetwork  (Ping: "));
        Assert.Contains("\"App v7\\nFirmware v6\"", run.Line(k_menu + "m_versions_text"));
        foreach (var button in k_unit_buttons)
            Assert.EndsWith(" interactable", run.Line(k_menu + button));
        Assert.Contains(unit.GetReceived(), m => m.type == 9);
    }

    [Fact]
    public void MenuGoesBackToWaitingWhenTheUnitStopsAndReconnectsWhenItReturns()
    {
        using var run = new GameRun();
        var unit = run.StartUnit();
        Assert.True(run.Shows("Connected to "));

        unit.Stop();
        Assert.True(run.Shows("Waiting for connection"));
        Assert.EndsWith("not-interactable", run.Line(k_menu + "m_play_button"));

        unit.Start();
        Assert.True(run.Shows("Connected to "));
        Assert.EndsWith(" interactable", run.Line(k_menu + "m_play_button"));
        // One type 9 message is expected for each connection, the first and the one after the
        // restart.
        Assert.Equal(2, unit.GetReceived().Count(m => m.type == 9));
    }

    [Theory]
    [InlineData(5, 7, "ERROR: this version of the app requires firmware v6")]
    [InlineData(6, 8, "ERROR: the version of the firmware you are running requires updating the app to v8")]
    public void AnIncompatibleUnitIsReportedAndNotSynced(int firmware_version, int min_app_version, string message)
    {
        using var run = new GameRun();
        // With the app at v7, firmware 5 is below the required v6, and a minimum app version of 8
        // is above v7.
        var unit = run.StartUnit(firmware_version, min_app_version);
        Assert.True(run.Shows(message));
        Assert.EndsWith("not-interactable", run.Line(k_menu + "m_play_button"));
        Assert.DoesNotContain(unit.GetReceived(), m => m.type == 9);
    }

    [Fact]
    public void AConnectionTheUnitRefusesIsTriedAgainUntilItAccepts()
    {
        using var run = new GameRun();
        // discovery is answered as by a unit whose TCP port is not open yet, so the connect is refused
        using (var discovery = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            // The test binds the discovery port itself, so it answers the app in place of a real
            // unit.
            discovery.Bind(new IPEndPoint(IPAddress.Loopback, 35847));
            Assert.True(PlayerLoop.RunUntil(() => discovery.Available > 0, 5));
            EndPoint app = new IPEndPoint(IPAddress.Any, 0);
            discovery.ReceiveFrom(new byte[256], ref app);
            // The reply goes back to the endpoint that ReceiveFrom filled in with the app's
            // address.
            discovery.SendTo(new byte[] { (byte)'A', 5, 6, 7 }, app);
        }
        var sockets = UnityEngine.Object.FindObjectOfType<Sockets>();
        // The refused connect must come after the discovery reply has set the server address.
        Assert.True(PlayerLoop.RunUntil(() => sockets.GetServerIp() != null, 5));
        // with the address known but no link yet, a packet is not sent
        Assert.False(sockets.SendPacket(new byte[8]));
        Assert.True(run.Shows("Waiting for connection"));

        run.StartUnit();
        Assert.True(run.Shows("Connected to "));
    }

    [Fact]
    public void AHitTypedAtTheUnitReachesTheHitQueue()
    {
        using var run = new GameRun();
        var unit = run.StartUnit();
        Assert.True(run.Shows("Connected to "));

        unit.Command("hit 1 1 5");
        Assert.True(PlayerLoop.RunUntil(() => Elronia2.GetInstance().GetHitQueue().Any(h => h.idx == 1), 5));
        // Taking First assumes the typed hit is the only entry in the queue, or at least the
        // first.
        var hit = Elronia2.GetInstance().GetHitQueue().First();
        Assert.Equal(Elronia2.Limb.RIGHT_HAND, hit.limb);
        Assert.Equal(5f, hit.speed);
    }

    [Theory]
    [InlineData("key Escape")]
    [InlineData("call MainMenu.Quit")]
    public void QuitEndsTheProgram(string command)
    {
        using var run = new GameRun();
        // The loop runs briefly before the quit command so that startup has finished.
        PlayerLoop.RunFor(0.2f);
        Commands.Run(command);
        Assert.True(PlayerLoop.RunUntil(() => PlayerLoop.QuitRequested, 2));
    }
}
