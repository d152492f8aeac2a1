/*
 * Sets up each test as one game in this process. The constructor clears the frame loop, points the
 * config folder at a fresh temporary directory and captures console output in Log. Build makes the
 * ship and an unstarted NetworkManager, and Load then hosts if nothing is listening yet, adds the
 * plug-in and runs one second of frames. Dispose clears the loop again and gives the console back.
 * Tests run one at a time because the console and the frame loop are shared by the whole process.
 */
global using BepInEx;
global using GameNetcodeStuff;
global using SuitLocker;
global using Unity.Netcode;
global using UnityEngine;
global using Xunit;
global using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One game as the example starts it: the ship, the network as host, the plug-in as BepInEx creates it.
public abstract class Game : IDisposable
{
    protected static readonly string[] Suits = { "Orange suit", "Green suit", "Hazard suit", "Pajama suit", "Purple Suit" };
    protected readonly StringWriter Log = new();
    private readonly TextWriter console = Console.Out;
    protected StartOfRound Round;
    protected NetworkManager Network;
    protected GameObject Manager;
    /// <summary>
    /// Me is the player picked by Build's local index, so it is player 0 after Start and player 1
    /// after Build(1).
    /// </summary>
    protected static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;
    /// <summary>
    /// Locker gives null when no SuitLocker object exists, which the load failure tests rely on;
    /// LockerTrigger throws instead when its trigger is missing.
    /// </summary>
    protected GameObject Locker => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "SuitLocker")?.gameObject;
    protected InteractTrigger LockerTrigger => Object.FindObjectsOfType<InteractTrigger>().First(t => t.name == "SuitLockerInteraction");
    protected static string Status => GUI.Drawn[^2].Text;
    protected static bool MenuShown => GUI.Drawn.Any(i => i.Text == "SUIT LOCKER");

    protected Game()
    {
        PlayerLoop.Reset();
        // A fresh folder per test means settings written by one test are never read by another.
        Paths.ConfigPath = Directory.CreateTempSubdirectory("suitlocker").FullName;
        Console.SetOut(Log);
    }

    protected void Build(ulong local = 0, params string[] suits)
    {
        Round = Ship.Build(local, suits.Length > 0 ? suits : Suits);
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
    }

    protected void Load()
    {
        if (!Network.IsListening) Network.StartHost(0);
        Manager = new GameObject("BepInEx_Manager");
        Manager.AddComponent<SuitLockerPlugin>();
        PlayerLoop.Run(1);
    }

    protected void Start(params string[] suits) { Build(0, suits); Load(); }

    protected void Open()
    {
        // One second outlasts the default hold of 0.7 seconds, so the menu opens.
        Me.HoldInteract(LockerTrigger);
        PlayerLoop.Run(1);
    }

    protected static void Click(GUI.Item item)
    {
        GUI.Click(item.Rect.center);
        PlayerLoop.Run(.03f);
    }

    protected static GUI.Item Button(string text) => GUI.Drawn.First(i => i.Kind == "Button" && i.Text == text);
    protected static GUI.Item WearButton(string suit) => GUI.Drawn.SkipWhile(i => i.Text != suit).First(i => i.Kind == "Button");
    protected static string[] Rows => GUI.Drawn.SkipWhile(i => i.Kind != "ScrollView").Skip(1).Where(i => i.Kind == "Label").Select(i => i.Text).SkipLast(2).ToArray();

    // Runs frames in real time until the condition holds, for messages between games.
    protected static void RunUntil(Func<bool> condition, float seconds = 5)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        // Sleeping a millisecond per frame gives messages from another process or manager time to
        // arrive; the final assert fails the test once the time runs out.
        while (!condition() && DateTime.Now < until) { PlayerLoop.Frame(); Thread.Sleep(1); }
        Assert.True(condition());
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
        Console.SetOut(console);
    }
}
