// Stand-in for the game's ship scene: builds the stock ship that the plug-in changes, with its wall,
// suit rack and anchor, the hanging suits, the unlockables and two controlled players.
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

public static class Ship
{
    public const int RoomLayer = 8;

    // Builds the ship with one hanging suit per name; the player with localClientId plays here.
    public static StartOfRound Build(ulong localClientId, params string[] suitNames)
    {
        var room = new GameObject("HangarShip").transform;
        var wall = new GameObject("ShipInside") { layer = RoomLayer };
        wall.transform.SetParent(room, false);
        wall.transform.position = new Vector3(-2, 1.5f, 3.45f);
        wall.AddComponent<BoxCollider>().size = new Vector3(8, 3, .3f);
        var anchor = new GameObject("RightmostSuitPlacement").transform;
        anchor.SetParent(room, false);
        anchor.position = new Vector3(-3.5f, 2.2f, 3);
        anchor.rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);

        var metal = new Material(new Shader("HDRP/Lit", "_BaseColorMap")) { name = "ShipMetal" };
        var rack = new GameObject("Suit_Rack").transform;
        rack.SetParent(room, false);
        rack.position = anchor.position;
        Part("Rail", rack, anchor.position + new Vector3(.8f, 0, .05f), new Vector3(1.6f, .05f, .05f), metal).AddComponent<BoxCollider>().size = new Vector3(1.6f, .1f, .1f);
        Part("NurbsPath.002", room, anchor.position + new Vector3(1, -.3f, .1f), new Vector3(.1f, .6f, .1f), metal);
        Part("NurbsPath.004", room, anchor.position + new Vector3(.3f, .05f, 0), new Vector3(.1f, .1f, .1f), metal);
        Part("Terminal", room, new Vector3(-2, 1, 2), new Vector3(.8f, .6f, .4f), metal);

        var lit = new Shader("HDRP/Lit", "_BaseColor", "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_Smoothness", "_AlphaCutoffEnable");
        var unlockables = new UnlockablesList();
        var icon = new Sprite { name = "HandIcon" };
        foreach (var suitName in suitNames)
        {
            // A piece of furniture without a suit material stands second, so suit ids have a gap.
            if (unlockables.unlockables.Count == 1) unlockables.unlockables.Add(new UnlockableItem { unlockableName = "Cozy lights" });
            var material = new Material(lit) { name = suitName.Replace(" ", "") + "Material" };
            material.SetTexture("_BaseColorMap", new Texture2D(1, 1) { name = suitName.Replace(" ", "") + "Texture" });
            material.SetTexture("_NormalMap", new Texture2D(1, 1) { name = "SuitNormal" });
            material.EnableKeyword("_NORMALMAP");
            unlockables.unlockables.Add(new UnlockableItem { unlockableName = suitName, suitMaterial = material });
            var suit = new GameObject("ChangeSuit(Clone)").AddComponent<UnlockableSuit>();
            suit.suitID = unlockables.unlockables.Count - 1;
            Part("SuitMesh", suit.transform, new Vector3(0, -.8f, 0), new Vector3(.5f, 1.6f, .3f), material);
            var hanger = new GameObject("Trigger");
            hanger.transform.SetParent(suit.transform, false);
            hanger.AddComponent<BoxCollider>().isTrigger = true;
            var trigger = hanger.AddComponent<InteractTrigger>();
            (trigger.hoverTip, trigger.hoverIcon) = ("Change: [E]", icon);
            trigger.onInteract.AddListener(suit.SwitchSuitToThis);
        }

        var quickMenu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        var players = Enumerable.Range(0, 4).Select(i => new GameObject(i == 0 ? "Player" : $"Player ({i})").AddComponent<PlayerControllerB>()).ToArray();
        for (var i = 0; i < players.Length; i++)
        {
            (players[i].actualClientId, players[i].playerUsername, players[i].isPlayerControlled) = ((ulong)i, "Player #" + i, i < 2);
            players[i].quickMenuManager = quickMenu;
            players[i].transform.position = new Vector3(-3 + i * .6f, 0, 1.5f);
        }
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = players[localClientId];

        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        (round.unlockablesList, round.rightmostSuitPosition, round.elevatorTransform, round.allPlayerScripts) = (unlockables, anchor, room, players);
        round.collidersAndRoomMaskAndDefault = 1 | 1 << RoomLayer;
        round.PositionSuitsOnRack();
        return round;
    }

    // A shown part: a box mesh of the given size centered on its pivot.
    public static GameObject Part(string name, Transform parent, Vector3 position, Vector3 size, Material material)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.position = position;
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }
}
