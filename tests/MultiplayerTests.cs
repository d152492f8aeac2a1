/*
 * Tests suit changes across the network. The other side is either a second Example.dll process as
 * host, a Peer client in this process that records every apply message it receives, or a host
 * manager made here for a client game. Send packs ints, ulongs, bools and strings, the last as
 * FixedString128Bytes, into one named message, so tests can build good, refused and malformed
 * requests and updates by hand. Key gives the catalog key of a suit id, which messages carry
 * beside the id.
 */
using System.Diagnostics;
using Unity.Collections;

public class MultiplayerTests : Game
{
    private readonly List<(ulong Player, int Id, bool Sound)> applied = new();

    // The other game's network side: a client that records the suits the host sends.
    private NetworkManager Peer(NetworkManager host)
    {
        var peer = new GameObject("Peer").AddComponent<NetworkManager>();
        peer.StartClient(host.Port);
        // An apply message is read as player, suit id, a string that is skipped and a sound flag,
        // in that order; Send must write the same order.
        peer.CustomMessagingManager.RegisterNamedMessageHandler(SuitLockerPlugin.ApplyMessage, (_, r) =>
        {
            r.ReadValueSafe(out ulong player);
            r.ReadValueSafe(out int id);
            r.ReadValueSafe(out FixedString128Bytes _);
            r.ReadValueSafe(out bool sound);
            applied.Add((player, id, sound));
        });
        return peer;
    }

    private static void Send(NetworkManager from, string message, ulong to, int size, params object[] values)
    {
        // size is the writer's capacity in bytes, and the values must fit in it; the long request
        // below needs 512.
        using var writer = new FastBufferWriter(size, Allocator.Temp);
        foreach (var value in values)
            if (value is int i) writer.WriteValueSafe(i);
            else if (value is ulong u) writer.WriteValueSafe(u);
            else if (value is bool b) writer.WriteValueSafe(b);
            else writer.WriteValueSafe(new FixedString128Bytes((string)value));
        from.CustomMessagingManager.SendNamedMessage(message, to, writer);
    }

    private static string Key(int id) => SuitCatalog.TryById(id, out var suit) ? suit.Key : null;

    [Fact]
    public void AClientWearsASuitThroughTheHostGame()
    {
        using var host = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" host 0") { RedirectStandardOutput = true, WorkingDirectory = Paths.ConfigPath });
        string line;
        // Waits for the host process's Hosting line, which carries its port between the first
        // colon or semicolon and the next.
        while (!(line = host.StandardOutput.ReadLine()).StartsWith("Hosting")) { }
        // Local index 1 makes this game the second player, whom the host logs as Player #1.
        Build(1);
        Network.StartClient(int.Parse(line.Split(':', ';')[1]));
        // Load skips hosting because the client is already listening.
        Load();
        Open();
        Click(WearButton("Purple Suit"));
        RunUntil(() => Status == "Wearing Purple Suit");
        Assert.Equal(5, Me.currentSuitID);
        Network.Shutdown();
        Assert.True(host.WaitForExit(20000));
        Assert.Contains("Player #1 now wears Purple Suit", host.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void TheHostSendsSnapshotsAndFollowsANewNetworkManager()
    {
        Start();
        var peer = Peer(Network);
        Round.allPlayerScripts[1].currentSuitID = 4;
        // The host sends every player's current suit without sound on its own: player 0 wears 0
        // and player 1 was set to 4.
        RunUntil(() => applied.Contains((0, 0, false)) && applied.Contains((1, 4, false)));
        // The peer is client 1 and asks for suit 3 by id and key; the accepted change comes back
        // with sound.
        Send(peer, SuitLockerPlugin.RequestMessage, 0, 256, 3, Key(3));
        RunUntil(() => applied.Contains((1, 3, true)));
        Object.Destroy(Network.gameObject);
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Network.StartHost(0);
        PlayerLoop.Frame();
        // The new manager has the handlers, and the rate limit starts anew.
        Send(Peer(Network), SuitLockerPlugin.RequestMessage, 0, 256, 2, Key(2));
        RunUntil(() => Round.allPlayerScripts[1].currentSuitID == 2);
    }

    [Fact]
    public void TheHostRefusesOrIgnoresBadRequests()
    {
        Start();
        var peer = Peer(Network);
        var player = Round.allPlayerScripts[1];
        var home = player.transform.position;
        // This spot, the same as FarAway in the menu tests, is too far from the locker, so the
        // host answers with id -1.
        player.transform.position = new Vector3(-3, 0, -2);
        Send(peer, SuitLockerPlugin.RequestMessage, 0, 256, 3, Key(3));
        RunUntil(() => applied.Contains((1, -1, false)));
        player.transform.position = home;
        // Waiting 0.3 seconds between requests keeps each one outside the rate limit.
        PlayerLoop.Run(.3f);
        Send(peer, SuitLockerPlugin.RequestMessage, 0, 256, 3, "unknown");
        RunUntil(() => applied.Count(a => a.Id == -1) == 2);
        PlayerLoop.Run(.3f);
        // An apply message sent by a client, a request with 100 extra ints and a request of two
        // bools follow; at least one gives the malformed log, and none changes the suit.
        Send(peer, SuitLockerPlugin.ApplyMessage, 0, 256, 1UL, 3, Key(3), true);
        Send(peer, SuitLockerPlugin.RequestMessage, 0, 512, new object[] { 3, Key(3) }.Concat(Enumerable.Repeat<object>(0, 100)).ToArray());
        Send(peer, SuitLockerPlugin.RequestMessage, 0, 256, true, true);
        RunUntil(() => Log.ToString().Contains("Ignored malformed suit request: "));
        Assert.Equal(0, player.currentSuitID);
    }

    [Fact]
    public void TheClientShowsRefusalsAndFindsAMovedSuitByKey()
    {
        Build(1);
        var host = new GameObject("Host").AddComponent<NetworkManager>();
        host.StartHost(0);
        Network.StartClient(host.Port);
        Load();
        Open();
        // Id -1 from the host shows the refusal text.
        Send(host, SuitLockerPlugin.ApplyMessage, 1, 256, 1UL, -1, "", false);
        RunUntil(() => Status == "Unable to equip: move closer or install matching suits on the host.");
        // Id 3 with a key not in the local catalog shows the missing text.
        Send(host, SuitLockerPlugin.ApplyMessage, 1, 256, 1UL, 3, "missing", true);
        RunUntil(() => Status == "This suit is missing locally. Install the same suit packs as the host.");
        // The key wins over the id: id 2 with suit 3's key puts player 0 in suit 3.
        Send(host, SuitLockerPlugin.ApplyMessage, 1, 256, 0UL, 2, Key(3), true);
        RunUntil(() => Round.allPlayerScripts[0].currentSuitID == 3);
        // An update without its string and sound flag is logged as malformed and leaves suit 3 on.
        Send(host, SuitLockerPlugin.ApplyMessage, 1, 256, 0UL, 4);
        RunUntil(() => Log.ToString().Contains("Ignored malformed suit update: "));
        Assert.Equal(3, Round.allPlayerScripts[0].currentSuitID);
    }
}
