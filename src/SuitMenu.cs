/*
 * Draws an IMGUI overlay that lets the local player search the suit catalog and put on a suit.
 * Open saves the player's input flags and the cursor state, then locks controls. Update and
 * LateUpdate reapply that lock every frame while the menu is open. Close puts the saved values
 * back. Update closes the menu on Escape, the gamepad east button, ladder climbing, the quick
 * menu, or a failed CanUse check. Refresh rereads and sorts the catalog once a second, and OnGUI
 * draws only the rows in view; pressing Wear hands the entry to
 * SuitLockerPlugin.Instance.SelectSuit.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SuitLocker;

public sealed class SuitMenu : MonoBehaviour
{
    public bool IsOpen { get; private set; }
    /// <summary>
    /// Set to 0.2 seconds after each Close; this class only writes it.
    /// </summary>
    internal float SuppressPauseUntil;
    private PlayerControllerB owner;
    private bool previousMove;
    private bool previousLook;
    private bool previousInteract;
    private bool previousTerminal;
    private bool previousCursorVisible;
    private CursorLockMode previousCursorLock;
    private Vector2 scroll;
    private float nextRefresh;
    /// <summary>
    /// Shown under the list; reset by Open and internal so other code can report results.
    /// </summary>
    internal string Status = "Choose a suit to wear.";
    private List<SuitEntry> suits = new();
    private List<SuitEntry> filtered = new();
    private string search = "";
    private GUIStyle title, subtitle, row, label, button, field, small, selectedLabel;
    private Texture2D panelTexture, rowTexture, buttonTexture, selectedTexture, fieldTexture;

    internal void Open(PlayerControllerB player)
    {
        // Only the local player, when allowed and not already in the terminal, chat or quick menu,
        // can open it.
        if (IsOpen || player != SuitLockerPlugin.LocalPlayer || !SuitLockerPlugin.Instance.CanUse(player) ||
            player.inTerminalMenu || player.isTypingChat || (player.quickMenuManager && player.quickMenuManager.isMenuOpen)) return;
        owner = player;
        // Captured before LockControls overwrites these, so Close can restore whatever state they
        // had.
        previousMove = player.disableMoveInput;
        previousLook = player.disableLookInput;
        previousInteract = player.disableInteract;
        previousTerminal = player.inTerminalMenu;
        previousCursorLock = Cursor.lockState;
        previousCursorVisible = Cursor.visible;
        IsOpen = true;
        Status = "Choose a suit to wear.";
        search = "";
        scroll = Vector2.zero;
        Refresh();
        LockControls();
    }

    private void LockControls()
    {
        if (!owner) return;
        owner.disableMoveInput = true;
        owner.disableLookInput = true;
        owner.disableInteract = true;
        owner.inTerminalMenu = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    public void Close()
    {
        // The guard makes Close repeatable, so OnDisable followed by OnDestroy restores state only
        // once.
        if (!IsOpen) return;
        IsOpen = false;
        // Gives a short window after closing that other code can check against SuppressPauseUntil.
        SuppressPauseUntil = Time.unscaledTime + 0.2f;
        if (owner)
        {
            owner.disableMoveInput = previousMove;
            owner.disableLookInput = previousLook;
            owner.disableInteract = previousInteract;
            owner.inTerminalMenu = previousTerminal;
        }
        Cursor.lockState = previousCursorLock;
        Cursor.visible = previousCursorVisible;
        // Clearing owner also makes OnGUI draw nothing until the next Open.
        owner = null;
    }

    private void Update()
    {
        if (!IsOpen) return;
        if (!owner || !SuitLockerPlugin.Instance || !SuitLockerPlugin.Instance.CanUse(owner) || owner.isClimbingLadder ||
            (owner.quickMenuManager && owner.quickMenuManager.isMenuOpen))
        {
            Close();
            return;
        }
        if ((Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) ||
            (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame))
        {
            Close();
            return;
        }
        // The flags are reapplied here and in LateUpdate each frame while open, so the lock holds
        // if other code resets them.
        LockControls();
        if (Time.unscaledTime >= nextRefresh) Refresh();
    }

    private void LateUpdate()
    {
        if (IsOpen) LockControls();
    }

    private void OnDisable() => Close();

    private void Refresh()
    {
        nextRefresh = Time.unscaledTime + 1f;
        // Sorted by name ignoring case, then by Id so suits with the same name keep a fixed order.
        suits = SuitCatalog.Read().OrderBy(s => s.Name, System.StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Id).ToList();
        Filter();
    }

    /// <summary>
    /// A blank search shows every suit; otherwise the trimmed text is a case-insensitive substring
    /// match, so "  red " matches "Dark Red Suit".
    /// </summary>
    private void Filter() => filtered = suits.Where(s => string.IsNullOrWhiteSpace(search) || s.Name.IndexOf(search.Trim(), System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();

    private static Texture2D Solid(Color color)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        // HideAndDontSave keeps these textures out of scene unloads; OnDestroy frees them
        // explicitly.
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    private void CreateStyles()
    {
        // title serves as the built-once flag; styles are made here because GUI.skin can only be
        // read inside OnGUI.
        if (title != null) return;
        panelTexture = Solid(new Color(0.055f, 0.075f, 0.08f, 0.99f));
        rowTexture = Solid(new Color(0.10f, 0.13f, 0.14f));
        buttonTexture = Solid(new Color(0.16f, 0.30f, 0.28f));
        selectedTexture = Solid(new Color(0.18f, 0.45f, 0.36f));
        fieldTexture = Solid(new Color(0.025f, 0.04f, 0.045f));
        title = new GUIStyle(GUI.skin.label) { fontSize = 32, fontStyle = FontStyle.Bold, richText = false, normal = { textColor = new Color(0.86f, 0.94f, 0.90f) } };
        subtitle = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = false, normal = { textColor = new Color(0.62f, 0.72f, 0.70f) } };
        row = new GUIStyle(GUI.skin.box) { normal = { background = rowTexture }, border = new RectOffset(), padding = new RectOffset() };
        label = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, richText = false, normal = { textColor = Color.white } };
        small = new GUIStyle(subtitle) { fontSize = 14, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        selectedLabel = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.60f, 1f, 0.77f) } };
        button = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold, richText = false, normal = { background = buttonTexture, textColor = Color.white }, hover = { background = selectedTexture, textColor = Color.white }, active = { background = selectedTexture, textColor = Color.white } };
        field = new GUIStyle(GUI.skin.textField) { fontSize = 18, padding = new RectOffset(12, 12, 8, 8), normal = { background = fieldTexture, textColor = Color.white }, focused = { background = fieldTexture, textColor = Color.white } };
    }

    private void OnGUI()
    {
        if (!IsOpen || !owner) return;
        CreateStyles();
        GUI.depth = -1000;
        Matrix4x4 oldMatrix = GUI.matrix;
        Color oldColor = GUI.color;
        // Lays out on a virtual 1050x780 canvas: at 1920x1080 the scale is min(1.83, 1.38) ≈ 1.38,
        // giving a virtual screen of about 1387x780 with the 900x680 panel centered.
        float scale = Mathf.Min(Screen.width / 1050f, Screen.height / 780f);
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
        float screenW = Screen.width / scale, screenH = Screen.height / scale;
        GUI.color = new Color(0, 0, 0, 0.70f);
        GUI.DrawTexture(new Rect(0, 0, screenW, screenH), Texture2D.whiteTexture);
        GUI.color = Color.white;
        Rect panel = new((screenW - 900) / 2, (screenH - 680) / 2, 900, 680);
        GUI.DrawTexture(panel, panelTexture);
        GUI.BeginGroup(panel);
        GUI.Label(new Rect(28, 20, 650, 46), "SUIT LOCKER", title);
        GUI.Label(new Rect(30, 66, 700, 28), suits.Count + " suits  /  Vanilla + modded  /  All available to wear", subtitle);
        // This early exit must end the group and restore the matrix and color just as the normal
        // end of OnGUI does.
        if (GUI.Button(new Rect(790, 26, 82, 38), "Close", button))
        {
            Close();
            GUI.EndGroup();
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
            return;
        }
        GUI.SetNextControlName("SuitLockerSearch");
        string filter = GUI.TextField(new Rect(30, 109, 840, 42), search, 100, field);
        // Scroll resets on every edit so a shorter result list isn't left scrolled past its end.
        if (filter != search) { search = filter; scroll = Vector2.zero; Filter(); }
        // Placeholder text sits over the field only while it is empty and unfocused.
        if (string.IsNullOrEmpty(search) && GUI.GetNameOfFocusedControl() != "SuitLockerSearch")
            GUI.Label(new Rect(44, 118, 650, 28), "Search suits…", subtitle);
        GUI.Label(new Rect(31, 160, 700, 25), filtered.Count + " results", small);
        Rect viewport = new(30, 192, 840, 394);
        // Rows are 54 units apart (48 tall plus a 6 gap); the content is never shorter than the
        // viewport.
        scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0, 0, 816, Mathf.Max(viewport.height, filtered.Count * 54)));
        // Only visible rows are drawn: at scroll.y 300, first is 5 and last is min(count, 5 +
        // ceil(394/54) + 1) = min(count, 14).
        int first = Mathf.Max(0, Mathf.FloorToInt(scroll.y / 54f));
        int last = Mathf.Min(filtered.Count, first + Mathf.CeilToInt(viewport.height / 54f) + 1);
        for (int i = first; i < last; i++)
        {
            SuitEntry s = filtered[i];
            // The suit the player has on shows a WEARING label instead of a Wear button.
            bool selected = owner.currentSuitID == s.Id;
            float y = i * 54;
            GUI.Box(new Rect(0, y, 813, 48), GUIContent.none, row);
            // The full name is also set as the tooltip, since long names are clipped at the row
            // width.
            GUI.Label(new Rect(15, y + 4, 635, 40), new GUIContent(s.Name, s.Name), label);
            if (selected) GUI.Label(new Rect(675, y + 6, 122, 36), "WEARING", selectedLabel);
            else if (GUI.Button(new Rect(686, y + 7, 110, 34), "Wear", button)) SuitLockerPlugin.Instance.SelectSuit(s);
        }
        // These coordinates are relative to the scroll view, so the message appears at the top of
        // the empty list.
        if (filtered.Count == 0) GUI.Label(new Rect(18, 20, 750, 50), "No matching suits. Clear your search or install a suit pack.", small);
        GUI.EndScrollView();
        GUI.Label(new Rect(30, 600, 835, 42), Status, small);
        GUI.Label(new Rect(30, 648, 835, 24), "Hold interact to open  •  Click Wear to change  •  Esc to close", subtitle);
        GUI.EndGroup();
        GUI.matrix = oldMatrix;
        GUI.color = oldColor;
    }

    private void OnDestroy()
    {
        Close();
        // Textures exist only if OnGUI ever ran, so null entries are skipped.
        foreach (var texture in new[] { panelTexture, rowTexture, buttonTexture, selectedTexture, fieldTexture })
            if (texture) Destroy(texture);
    }
}
