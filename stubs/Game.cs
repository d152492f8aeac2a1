// Stand-in for the game's own classes that the plug-in calls: the round, unlockables, the hanging
// suits, interact triggers, the quick menu and the player controller.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new();
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public UnlockablesList unlockablesList;
    public Transform rightmostSuitPosition;
    public Transform elevatorTransform;
    public PlayerControllerB[] allPlayerScripts;
    public int collidersAndRoomMaskAndDefault;

    private void Awake() => Instance = this;

    // Hangs every suit along the rack from the rightmost place and shows it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionSuitsOnRack()
    {
        var suits = FindObjectsOfType<UnlockableSuit>(true).OrderBy(s => s.suitID).ToArray();
        for (var i = 0; i < suits.Length; i++)
        {
            suits[i].transform.position = rightmostSuitPosition.position + rightmostSuitPosition.forward * (.18f * i);
            foreach (var renderer in suits[i].GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
        }
    }
}

public class UnlockableSuit : MonoBehaviour
{
    public int suitID;

    // Keeps the suit's hanger usable.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach (var trigger in GetComponentsInChildren<InteractTrigger>(true)) trigger.interactable = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchSuitToThis(PlayerControllerB playerWhoTriggered = null) =>
        SwitchSuitForPlayer(playerWhoTriggered ?? GameNetworkManager.Instance.localPlayerController, suitID);

    /// <summary>
    /// In this stub, playAudio is ignored and only currentSuitID changes, unlike the game, which
    /// also puts the suit's material on the player and plays the change sound when playAudio is
    /// true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true) => player.currentSuitID = suitID;
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }
public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip, holdTip;
    public Sprite hoverIcon;
    public bool interactable = true, holdInteraction, interactCooldown, disableTriggerMesh, oneHandedItemAllowed, twoHandedItemAllowed;
    public float timeToHold, timeToHoldSpeedMultiplier = 1, cooldownTime;
    public InteractEvent onInteract = new(), onInteractEarly = new(), onInteractEarlyOtherClients = new(), onStopInteract = new(), onCancelAnimation = new();
    public InteractEventFloat holdingInteractEvent = new();
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu() => isMenuOpen = true;

    // Esc opens the pause menu, or closes it when it is open.
    private void Update()
    {
        if (!Keyboard.current.escapeKey.wasPressedThisFrame) return;
        if (isMenuOpen) isMenuOpen = false;
        else OpenQuickMenu();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername;
        public ulong actualClientId;
        public int currentSuitID;
        public bool isPlayerControlled, isPlayerDead, inTerminalMenu, isTypingChat, isClimbingLadder;
        public bool disableMoveInput, disableLookInput, disableInteract;
        public QuickMenuManager quickMenuManager;
        private InteractTrigger held;
        private float heldFor;

        // The player presses interact on a trigger and keeps holding it.
        public void HoldInteract(InteractTrigger trigger) => (held, heldFor) = (trigger, 0);

        public void ReleaseInteract()
        {
            if (held) held.onStopInteract?.Invoke(this);
            held = null;
        }

        // A hold trigger fires onInteract once it has been held for timeToHold; others at once.
        private void Update()
        {
            if (!held) return;
            if (disableInteract || !held.interactable) { ReleaseInteract(); return; }
            heldFor += Time.deltaTime * held.timeToHoldSpeedMultiplier;
            held.holdingInteractEvent?.Invoke(heldFor / held.timeToHold);
            if (held.holdInteraction && heldFor < held.timeToHold) return;
            var trigger = held;
            held = null;
            trigger.onInteract?.Invoke(this);
        }
    }
}
