/*
 * Drives the locker menu as the local player: each test starts a hosted game, opens the menu by
 * holding interact on the locker trigger, then reads GUI.Drawn for rows, status text and buttons.
 * Frames advance by time with PlayerLoop.Run or one at a time with PlayerLoop.Frame, and several
 * checks depend on that timing: the hold time, the rate limit on wearing and the short window
 * after Esc closes the menu.
 */
using UnityEngine.InputSystem;

public class MenuTests : Game
{
    private static readonly Vector3 FarAway = new(-3, 0, -2);

    [Fact]
    public void HoldingInteractOpensTheMenuAndLocksControlsUntilClosed()
    {
        Start();
        Me.HoldInteract(LockerTrigger);
        // Half a second is shorter than the default hold, so releasing here must not open the
        // menu.
        PlayerLoop.Run(.5f);
        Me.ReleaseInteract();
        PlayerLoop.Frame();
        Assert.False(MenuShown);
        Open();
        Assert.True(MenuShown);
        // Clearing a lock by hand checks that the next frame sets it again while the menu is open.
        Me.disableMoveInput = false;
        PlayerLoop.Frame();
        Assert.True(Me.disableMoveInput && Me.disableLookInput && Me.disableInteract && Me.inTerminalMenu);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Click(Button("Close"));
        Assert.False(MenuShown || Me.disableMoveInput || Me.disableLookInput || Me.disableInteract || Me.inTerminalMenu);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
    }

    [Fact]
    public void TheMenuRefusesToOpenForAFarDeadOrBusyPlayer()
    {
        Start();
        var home = Me.transform.position;
        foreach (var refuse in new Action[] { () => Me.transform.position = FarAway, () => Me.isPlayerDead = true, () => Me.inTerminalMenu = true, () => Me.isTypingChat = true, () => Me.quickMenuManager.isMenuOpen = true })
        {
            refuse();
            Open();
            Assert.False(MenuShown);
            (Me.transform.position, Me.isPlayerDead, Me.inTerminalMenu, Me.isTypingChat, Me.quickMenuManager.isMenuOpen) = (home, false, false, false, false);
        }
        // Another player holding the trigger must not open the menu for the local player.
        Round.allPlayerScripts[1].HoldInteract(LockerTrigger);
        PlayerLoop.Run(1);
        Assert.False(MenuShown);
    }

    [Fact]
    public void TheMenuListsSortsAndSearchesSuits()
    {
        // Ids here are b 0, Cozy lights 1, Zed 2, alpha 3, Alpha 4, the blank name 5 and Moon 6.
        // The blank name is listed as Suit 5, Cozy lights has no suit material and is neither
        // listed nor counted, alpha and Alpha keep id order, and WEARING follows b because the
        // local player wears id 0.
        Start("b", "Zed", "alpha", "Alpha", " ", "Moon");
        Open();
        Assert.Equal(new[] { "alpha", "Alpha", "b", "WEARING", "Moon", "Suit 5", "Zed" }, Rows);
        Assert.Contains(GUI.Drawn, i => i.Text.StartsWith("6 suits  /  "));
        GUI.Click(GUI.Drawn.First(i => i.Kind == "TextField").Rect.center);
        // The search text is trimmed and matched without regard to case, so "  ALP " finds alpha
        // and Alpha.
        GUI.Type("  ALP ");
        PlayerLoop.Run(.1f);
        Assert.Equal(new[] { "alpha", "Alpha" }, Rows);
        Assert.Contains(GUI.Drawn, i => i.Text == "2 results");
        GUI.Type("x");
        PlayerLoop.Run(.1f);
        Assert.Equal(new[] { "No matching suits. Clear your search or install a suit pack." }, Rows);
        Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "ALPINE", suitMaterial = Round.unlockablesList.unlockables[0].suitMaterial });
        // Two backspaces remove the x and the space before it, giving "  ALP" again; the 1.1
        // second run lets the menu pick up ALPINE, added while the menu was open.
        GUI.Type("\b\b");
        PlayerLoop.Run(1.1f);
        Assert.Equal(new[] { "alpha", "Alpha", "ALPINE" }, Rows);
    }

    [Fact]
    public void OnlyTheVisibleRowsAreDrawnWhileScrolling()
    {
        Start(Enumerable.Range(10, 15).Select(i => "Suit " + i).ToArray());
        Open();
        // Only 9 of the 15 suits are drawn at first, Suit 10 to Suit 18 with the WEARING label;
        // the rows are compared unordered because WEARING sits after Suit 10.
        Assert.Equal(Enumerable.Range(10, 9).Select(i => "Suit " + i).Prepend("WEARING").Order(), Rows.Order());
        // Scrolling 270 units moves the first drawn row from Suit 10 to Suit 15, five rows on, and
        // WEARING is no longer drawn.
        GUI.Scroll(54 * 5);
        PlayerLoop.Frame();
        Assert.Equal(Enumerable.Range(15, 9).Select(i => "Suit " + i), Rows);
        GUI.Click(GUI.Drawn.First(i => i.Kind == "TextField").Rect.center);
        GUI.Type("2");
        PlayerLoop.Run(.1f);
        Assert.Equal(new[] { "Suit 12", "Suit 20", "Suit 21", "Suit 22", "Suit 23", "Suit 24" }, Rows);
    }

    [Fact]
    public void WearChangesTheSuitAndAClickWithinTheRateLimitIsDropped()
    {
        Start();
        Open();
        // Purple Suit is id 5 because Cozy lights takes id 1 after Orange suit.
        Click(WearButton("Purple Suit"));
        Assert.Equal(5, Me.currentSuitID);
        PlayerLoop.Frame();
        Assert.Equal("Wearing Purple Suit", Status);
        Assert.Equal("WEARING", GUI.Drawn.SkipWhile(i => i.Text != "Purple Suit").ElementAt(1).Text);
        // A second click right after the first is dropped; after 0.2 seconds the same click puts
        // on Green suit, id 2.
        Click(WearButton("Green suit"));
        Assert.Equal(5, Me.currentSuitID);
        PlayerLoop.Run(.2f);
        Click(WearButton("Green suit"));
        Assert.Equal(2, Me.currentSuitID);
    }

    [Fact]
    public void TheMenuClosesByEscGamepadCloseButtonOrLeaving()
    {
        Start();
        var home = Me.transform.position;
        foreach (var close in new Action[] { Keyboard.current.escapeKey.Press, Gamepad.current.buttonEast.Press, () => GUI.Click(Button("Close").Rect.center),
            () => Me.transform.position = FarAway, () => Me.isClimbingLadder = true, () => Me.quickMenuManager.isMenuOpen = true })
        {
            Open();
            close();
            PlayerLoop.Run(.03f);
            Assert.False(MenuShown);
            (Me.transform.position, Me.isClimbingLadder, Me.quickMenuManager.isMenuOpen) = (home, false, false);
        }
    }

    [Fact]
    public void EscClosesTheMenuWithoutPausingAndPausesOnlyAfterTheWindow()
    {
        Start();
        Open();
        // Both the Esc that closes the menu and an Esc in the very next frame must leave the quick
        // menu shut.
        for (var i = 0; i < 2; i++)
        {
            Keyboard.current.escapeKey.Press();
            PlayerLoop.Frame();
            Assert.False(MenuShown || Me.quickMenuManager.isMenuOpen);
        }
        // After 0.2 seconds Esc opens the quick menu as usual.
        PlayerLoop.Run(.2f);
        Keyboard.current.escapeKey.Press();
        PlayerLoop.Frame();
        Assert.True(Me.quickMenuManager.isMenuOpen);
    }
}
