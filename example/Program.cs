// The start: does the game's part around the plug-in. With no arguments one game plays alone as host;
// "host PORT" and "join PORT" run two games, so a client wears a suit through the host.
using SuitLocker;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

var mode = args.FirstOrDefault() ?? "alone";
var port = args.Length > 1 ? int.Parse(args[1]) : 0;
var round = Ship.Build(mode == "join" ? 1UL : 0UL, "Orange suit", "Green suit", "Hazard suit", "Pajama suit", "Purple Suit", "Bee suit");
var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
if (mode == "join") network.StartClient(port);
else network.StartHost(port);
// BepInEx creates the plug-in on its manager object.
new GameObject("BepInEx_Manager").AddComponent<SuitLockerPlugin>();
var worn = round.allPlayerScripts.ToDictionary(p => p, p => p.currentSuitID);
Frames(1);

if (mode == "host")
{
    Console.WriteLine($"Hosting on 127.0.0.1:{network.Port}; waiting for a player to join.");
    var deadline = DateTime.Now.AddMinutes(2);
    while (network.ConnectedClientsIds.Count < 2 && DateTime.Now < deadline) Frames(.1f);
    while (network.ConnectedClientsIds.Count > 1 && DateTime.Now < deadline) Frames(.1f);
    return;
}

var me = GameNetworkManager.Instance.localPlayerController;
var locker = Object.FindObjectsOfType<InteractTrigger>().FirstOrDefault(t => t.name == "SuitLockerInteraction");
if (locker == null) return; // the plug-in did not load
me.HoldInteract(locker);
Frames(1);
Console.WriteLine("Screen after holding interact at the locker:");
foreach (var item in GUI.Drawn.Where(i => i.Text != "")) Console.WriteLine($"  {item.Kind,-9} {item.Text}");
GUI.Click(GUI.Drawn.First(i => i.Kind == "TextField").Rect.center);
Frames(.1f);
GUI.Type("PUR");
Frames(.1f);
Console.WriteLine("Search \"PUR\": " + string.Join(" | ", GUI.Drawn.Where(i => i.Kind == "Label").Select(i => i.Text).Skip(2).SkipLast(2)));
var row = GUI.Drawn.FindIndex(i => i.Text == "Purple Suit");
GUI.Click(GUI.Drawn.Skip(row).First(i => i.Kind == "Button").Rect.center);
var until = DateTime.Now.AddSeconds(10);
do Frames(.1f); while (GUI.Drawn[^2].Text.StartsWith("Requesting") && DateTime.Now < until);
Console.WriteLine("Status: " + GUI.Drawn[^2].Text);
Keyboard.current.escapeKey.Press();
Frames(.5f);
Console.WriteLine($"Menu open after Esc: {GUI.Drawn.Count > 0}; pause menu open: {me.quickMenuManager.isMenuOpen}");
network.Shutdown();

// Runs frames in real time, so messages from the other game arrive, and reports each suit change.
void Frames(float seconds)
{
    for (var t = 0f; t < seconds; t += 1 / 60f)
    {
        PlayerLoop.Frame();
        Thread.Sleep(1);
        foreach (var player in worn.Keys.Where(p => worn[p] != p.currentSuitID).ToList())
        {
            worn[player] = player.currentSuitID;
            Console.WriteLine($"{player.playerUsername} now wears {round.unlockablesList.unlockables[player.currentSuitID].unlockableName}");
        }
    }
}
