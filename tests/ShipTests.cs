/// <summary>
/// Scene tests for the ship changes: hanging suits are hidden through a HiddenSuit component, the
/// stock rack is hidden by several matching rules, a wall-mounted locker is placed, switching suits
/// from the rack is blocked, and everything is restored on unload. Some tests call Start to get a
/// ready scene. Others call Build, edit the scene, then call Load, so the loading code sees those
/// edits. Destroying Manager is how the tests reach the restore path.
/// </summary>
public class ShipTests : Game
{
    /// <summary>
    /// Passing true includes inactive objects, so parts that were disabled or deactivated are still
    /// found. First throws if no renderer has that name.
    /// </summary>
    private Renderer Part(string name) => Object.FindObjectsOfType<Renderer>(true).First(r => r.name == name);
    private UnlockableSuit FirstSuit => Object.FindObjectsOfType<UnlockableSuit>().First();

    [Fact]
    public void HangingSuitsStayHiddenUntilTheirHiddenSuitIsDestroyed()
    {
        Start();
        var suit = FirstSuit;
        // These exact instances are checked again after HiddenSuit is removed, to prove the same
        // components come back on.
        var (renderer, collider, trigger) = (suit.GetComponentsInChildren<Renderer>()[0], suit.GetComponentsInChildren<Collider>()[0], suit.GetComponentsInChildren<InteractTrigger>()[0]);
        Assert.All(Object.FindObjectsOfType<UnlockableSuit>(), s => Assert.True(s.GetComponent<HiddenSuit>()));
        Assert.False(renderer.enabled || collider.enabled || trigger.interactable);
        Assert.True(renderer.forceRenderingOff);
        // The game turns them back on; the two postfixes switch them off again at once.
        Round.PositionSuitsOnRack();
        Assert.False(renderer.enabled);
        // Update is non-public, so it runs through reflection for one pass of the suit's own
        // logic, after which the trigger must still be off.
        typeof(UnlockableSuit).GetMethod("Update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(suit, null);
        Assert.False(trigger.interactable);
        // A renderer parented under the suit after hiding must also end up disabled, so hiding
        // covers children added later.
        var added = Ship.Part("Sleeve", null, suit.transform.position, Vector3.one, null).GetComponent<Renderer>();
        added.transform.SetParent(suit.transform, true);
        Assert.False(added.enabled);
        Object.Destroy(suit.GetComponent<HiddenSuit>());
        // Removing the HiddenSuit component alone restores every part, including the child added
        // after hiding.
        Assert.True(renderer.enabled && collider.enabled && trigger.interactable && added.enabled);
        Assert.False(renderer.forceRenderingOff);
    }

    [Fact]
    public void TheStockRackIsHiddenByNameNodeMaterialTextureOrMesh()
    {
        Build();
        var (anchor, room) = (Round.rightmostSuitPosition.position, Round.elevatorTransform);
        var shader = new Shader("HDRP/Lit", "_BaseColorMap");
        var byTexture = new Material(shader);
        byTexture.SetTexture("_BaseColorMap", new Texture2D(1, 1) { name = "SuitRack_Albedo" });
        // Places each part x metres along the x axis from the rightmost suit anchor, under the
        // elevator unless a parent is given. It returns the shared mesh so callers can rename it
        // or change its bounds.
        Mesh Add(string name, float x, Material material = null, Transform parent = null) => Ship.Part(name, parent ?? room, anchor + new Vector3(x, 0, 0), Vector3.one, material).GetComponent<MeshFilter>().sharedMesh;
        Add("ByMaterial", 1, new Material(shader) { name = "Clothes_Rack" });
        Add("ByTexture", 1, byTexture);
        // Only the mesh name matches here, because the object name ByMesh matches no rule.
        Add("ByMesh", 1).name = "clothing rack LOD0";
        // Pivot 4.5 m away, but its bounds center is within 5 m.
        Add("Clothes Rack near", 4.5f).bounds = new Bounds(new Vector3(-1, 0, 0), Vector3.one);
        // The same name with its pivot 6 m out stays visible, so a name match alone does not hide
        // far parts.
        Add("Clothes Rack far", 6);
        Add("NurbsPath.004", 1);
        // A child of Rail with no matching name of its own must still be hidden along with its
        // parent.
        Add("Ring", 0, null, Part("Rail").transform);
        var wall = Object.FindObjectsOfType<BoxCollider>().First(c => c.name == "ShipInside");
        Load();
        foreach (var name in new[] { "Rail", "Ring", "ByMaterial", "ByTexture", "ByMesh", "Clothes Rack near", "NurbsPath.002" }) Assert.False(Part(name).enabled, name);
        foreach (var name in new[] { "Clothes Rack far", "Terminal" }) Assert.True(Part(name).enabled, name);
        // Only one of the two NurbsPath.004 objects is deactivated, and the one added at 1 m stays
        // active.
        Assert.Equal(new[] { false, true }, Object.FindObjectsOfType<Renderer>(true).Where(r => r.name == "NurbsPath.004").Select(r => r.gameObject.activeSelf));
        Assert.False(Part("Rail").GetComponent<Collider>().enabled);
        // Rack colliders are turned off, but the ShipInside wall collider must stay on.
        Assert.True(wall.enabled);
        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("Replaced rack mesh: "));
    }

    [Theory]
    [InlineData(true, 2.45f + .85f - .315f + .35f)]
    [InlineData(false, 2.45f + 1.05f)]
    public void TheLockerIsWallMountedFromTheAnchor(bool wall, float z)
    {
        Build();
        // Toggling ShipInside before Load picks the z branch: enabled gives 2.45 + 0.85 − 0.315 +
        // 0.35 = 3.335, and disabled gives 2.45 + 1.05 = 3.5.
        Object.FindObjectsOfType<BoxCollider>().First(c => c.name == "ShipInside").enabled = wall;
        Load();
        Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.name == "SuitLocker");
        Assert.True(Locker.transform.IsChildOf(Round.elevatorTransform));
        // 45 cm along the anchor, 0.9 m below it less half the scaled height, pushed toward the wall.
        Assert.Equal(new[] { -3.05f, 2.2f - .9f - 1.17f, z }, new[] { Locker.transform.position.x, Locker.transform.position.y, Locker.transform.position.z }, (a, b) => Math.Abs(a - b) < 1e-3);
        var material = Locker.GetComponent<Renderer>().sharedMaterial;
        Assert.Equal(("SuitLockerMetal", "HDRP/Lit", "SuitLocker_Albedo"), (material.name, material.shader.name, material.GetTexture("_BaseColorMap").name));
        Assert.Null(material.GetTexture("_NormalMap"));
        Assert.Equal(new Vector3(1.2f, 1.95f, .5f), Locker.GetComponent<BoxCollider>().size);
        var trigger = LockerTrigger;
        Assert.Equal((9, "InteractTrigger", .7f, "HandIcon"), (trigger.gameObject.layer, trigger.gameObject.tag, trigger.timeToHold, trigger.hoverIcon.name));
        Assert.True(trigger.GetComponent<BoxCollider>().isTrigger);
        Assert.Contains("Locker renderer: SuitLocker; shader HDRP/Lit", Log.ToString());
        Assert.Contains("SuitLocker 1.0.9 wall-mounted at", Log.ToString());
    }

    [Fact]
    public void PickingASuitFromTheRackIsBlockedWhileThePluginLives()
    {
        Start();
        FirstSuit.SwitchSuitToThis(Me);
        Object.FindObjectsOfType<UnlockableSuit>().Last().SwitchSuitToThis(Me);
        // Both rack switches are refused while Manager exists, so the ID stays 0.
        Assert.Equal(0, Me.currentSuitID);
        Object.Destroy(Manager);
        Object.FindObjectsOfType<UnlockableSuit>().Last().SwitchSuitToThis(Me);
        // With Manager gone, the same call goes through, giving suit ID 5 for the last suit found
        // here.
        Assert.Equal(5, Me.currentSuitID);
    }

    [Fact]
    public void UnloadPutsTheShipBack()
    {
        Start();
        Open();
        Object.Destroy(Manager);
        Assert.Null(Locker);
        Assert.Empty(Object.FindObjectsOfType<HiddenSuit>());
        Assert.True(Part("Rail").enabled && Part("Rail").GetComponent<Collider>().enabled && Part("NurbsPath.004").gameObject.activeSelf);
        Assert.True(FirstSuit.GetComponentsInChildren<Renderer>()[0].enabled);
        Assert.False(Me.disableMoveInput || Me.inTerminalMenu);
        // After one more frame the rail is still enabled, so nothing hides it again on a later
        // update.
        PlayerLoop.Frame();
        Assert.True(Part("Rail").enabled);
    }
}
