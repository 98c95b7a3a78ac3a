/*
 * Runs a modal IMGUI shop window tied to one companion. Open records the companion and frees the
 * cursor; Update closes the window when the player is gone, dead, more than 8 units from the
 * companion, or presses Escape or E; OnGUI redraws the whole window on every GUI event. OnGUI
 * draws a header with pocket and vault coin totals, a tab bar and a body, and picks one Draw*Tab
 * method from m_activeTab, with an optional sounder tab and registered custom tabs after the fixed
 * seven. Each tab reads live inventory and PebbleBank state each frame and, on a click, spends
 * coins or materials and hands out items through AddItemToInventory. Feedback goes through
 * SetStatus, which shares m_statusMessage and m_statusTimer with Update, and through companion
 * speech chosen from m_hasPurchased when the window closes.
 */
namespace Pebble;

using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pebble's Workshop GUI.
/// </summary>
public class PebbleGUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy, so static callers such as IsOpen reach the live
    /// component without a lookup; it holds whichever instance woke last.
    /// </summary>
    public static PebbleGUI Instance { get; private set; }

    /// <summary>
    /// Master switch for the window: Update and OnGUI return at once while it is false, and
    /// ActiveCompanion reports null.
    /// </summary>
    private bool m_open;
    /// <summary>
    /// Companion the window was opened for; used as the anchor for the 8-unit distance check and as
    /// the speaker for greeting, purchase, broke and farewell lines. May be null, which turns off
    /// both the distance check and all speech.
    /// </summary>
    private PebbleCompanion m_activeCompanion;
    /// <summary>
    /// Zero-based index into the tab bar built by DrawTabNav: 0 to 6 are the fixed tabs, 7 is the
    /// sounder tab only when the Ominous prefab exists, and later indices map to
    /// PebbleAPI.CustomTabs.
    /// </summary>
    private int m_activeTab;
    /// <summary>
    /// Text shown on the bottom line of the window. Nothing clears it on a timer; it stays until
    /// Open or SetStatus replaces it.
    /// </summary>
    private string m_statusMessage = "";
    /// <summary>
    /// Seconds counted down in Update. Besides marking when a status was set, it gates the E key: E
    /// closes the window only once this drops below 3.5.
    /// </summary>
    private float m_statusTimer;
    /// <summary>
    /// Cleared by Open and set by any successful purchase, upgrade or attunement path that sets it;
    /// Close reads it to pick the Leaving line over the Browsing line.
    /// </summary>
    private bool m_hasPurchased;

    /// <summary>
    /// Palette shared by all drawing helpers; each color tints the single white texture through
    /// GUI.color, so alpha values below 1 let earlier layers show through.
    /// </summary>
    private static readonly Color ColBackdrop = new Color(0f, 0f, 0f, 0.72f);
    private static readonly Color ColWindowBg = new Color(0.08f, 0.10f, 0.14f, 0.98f);
    private static readonly Color ColWindowBorder = new Color(0.74f, 0.58f, 0.28f, 1f); // gold dwarven border
    private static readonly Color ColWindowBorderInner = new Color(0.18f, 0.23f, 0.32f, 0.85f);
    private static readonly Color ColCardBg = new Color(0.09f, 0.11f, 0.16f, 0.96f);
    private static readonly Color ColCardBorder = new Color(0.22f, 0.28f, 0.38f, 0.85f);
    private static readonly Color ColCardHeaderBg = new Color(0.12f, 0.16f, 0.22f, 1f);
    private static readonly Color ColGoldText = new Color(1f, 0.84f, 0.38f, 1f);
    private static readonly Color ColWhiteText = new Color(0.92f, 0.95f, 0.98f, 1f);
    private static readonly Color ColMutedText = new Color(0.60f, 0.66f, 0.75f, 1f);
    private static readonly Color ColCyanText = new Color(0.40f, 0.80f, 1f, 1f);
    private static readonly Color ColGreenText = new Color(0.38f, 0.88f, 0.48f, 1f);
    private static readonly Color ColRedText = new Color(0.95f, 0.38f, 0.38f, 1f);

    /// <summary>
    /// Label styles keyed by font size, weight, anchor and color rounded to two decimals;
    /// GetTextStyle fills it lazily so each distinct combination allocates one GUIStyle for the
    /// life of the process.
    /// </summary>
    private static readonly Dictionary<string, GUIStyle> s_styleCache = new Dictionary<string, GUIStyle>();

    /// <summary>
    /// Scroll offsets kept per list so that switching tabs and back restores each list's position.
    /// </summary>
    private Vector2 m_curiosScroll, m_sellScroll, m_potionsScroll, m_provisionsScroll, m_sounderScroll;
    /// <summary>
    /// When true the sell catalogue hides barter entries the player carries none of.
    /// </summary>
    private bool m_sellOnlyInPocket;
    /// <summary>
    /// Raw text of the sell search box; DrawSellTab trims and lowercases it before matching.
    /// </summary>
    private string m_sellSearchFilter = "";
    /// <summary>
    /// Bank amount fields are stored as strings because GUI.TextField edits text; they are parsed
    /// each frame, and any unparsable or non-positive value disables the matching button.
    /// </summary>
    private string m_bankDepositAmountStr = "100";
    private string m_bankWithdrawAmountStr = "100";

    /// <summary>
    /// One-pixel white texture created in Awake; every rectangle and border is this texture
    /// stretched and tinted.
    /// </summary>
    private Texture2D m_whiteTex;
    /// <summary>
    /// Created on first use by GetTextFieldStyle rather than here because GUI.skin is only
    /// available inside OnGUI.
    /// </summary>
    private static GUIStyle s_textFieldStyle;

    /// <summary>
    /// Static check that is false both when no instance exists and when it exists but is closed.
    /// </summary>
    public static bool IsOpen => Instance != null && Instance.m_open;

    public PebbleCompanion ActiveCompanion
    {
        // Returns null while closed even though Close already clears the field, so callers never
        // see a stale companion.
        get { return m_open ? m_activeCompanion : null; }
    }

    private void Awake()
    {
        // The last component to wake becomes the shared instance; OnDestroy only clears it if it
        // still points here.
        Instance = this;
        // A 1x1 texture needs SetPixel then Apply to upload the white pixel; without Apply the GPU
        // copy keeps its default contents.
        m_whiteTex = new Texture2D(1, 1);
        m_whiteTex.SetPixel(0, 0, Color.white);
        m_whiteTex.Apply();
    }

    private void OnDestroy()
    {
        // Guard so that destroying an older instance after a newer one has woken does not null out
        // the newer one.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Starts a session: binds the companion, resets the purchase flag so the farewell line
    /// reflects only this visit, shows a greeting status and unlocks the cursor so IMGUI buttons
    /// can be clicked.
    /// </summary>
    public void Open(PebbleCompanion companion)
    {
        m_activeCompanion = companion;
        m_open = true;
        m_hasPurchased = false;
        m_statusMessage = "The dwarf looks up from his ledger. What do you need?";
        // Four seconds puts the timer above the 3.5 threshold Update uses for the E key, so E
        // cannot close the window during roughly the first half second after opening.
        m_statusTimer = 4f;

        if (m_activeCompanion != null)
        {
            PebbleDialog.Speak(m_activeCompanion.gameObject, PebbleDialog.Data.Greeting);
        }

        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    /// <summary>
    /// Ends a session. Speech is only played when the window was actually open with a companion, so
    /// calling Close on an already closed window only re-locks the cursor.
    /// </summary>
    public void Close()
    {
        if (m_open && m_activeCompanion != null)
        {
            if (m_hasPurchased)
            {
                PebbleDialog.Speak(m_activeCompanion.gameObject, PebbleDialog.Data.Leaving);
            }
            else
            {
                PebbleDialog.Speak(m_activeCompanion.gameObject, PebbleDialog.Data.Browsing);
            }
        }

        // Clearing state comes after the speech call because the speech needs m_activeCompanion's
        // game object.
        m_open = false;
        m_activeCompanion = null;
        // Hides and locks the cursor unconditionally, undoing what Open did.
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
    }

    /// <summary>
    /// Per-frame watchdog that closes the window on invalid state or a close key and counts the
    /// status timer down; it does nothing while closed.
    /// </summary>
    private void Update()
    {
        if (!m_open)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        // Closes when the local player is missing or dead, or, only if a companion is bound, when
        // the player is more than 8 units from it. Example: at 8.5 units the distance test is true
        // and Close runs this frame.
        if (player == null || player.IsDead() || (m_activeCompanion != null && Vector3.Distance(player.transform.position, m_activeCompanion.transform.position) > 8f))
        {
            Close();
            return;
        }

        // Escape always closes. E closes only when m_statusTimer is below 3.5: after Open (4) that
        // is about 0.5 s, and after any SetStatus (5) about 1.5 s during which E is ignored.
        if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.E) && m_statusTimer < 3.5f))
        {
            Close();
            return;
        }

        // The timer stops at or just under zero; it is only compared against thresholds, never
        // used to hide the message.
        if (m_statusTimer > 0f)
        {
            m_statusTimer -= Time.deltaTime;
        }
    }

    /// <summary>
    /// Immediate-mode renderer and input handler for the whole window; it runs for every GUI event
    /// and rebuilds the layout from current inventory and bank state each time.
    /// </summary>
    private void OnGUI()
    {
        if (!m_open)
        {
            return;
        }

        // Full screen modal dim backdrop
        Rect fullScreen = new Rect(0, 0, Screen.width, Screen.height);
        // Dimming the full screen first puts everything else on top of it, since IMGUI draws in
        // call order.
        DrawRect(fullScreen, ColBackdrop);

        // The window is capped at 930 by 610 but shrinks to leave a 15-pixel margin on each side.
        // Example: on a 800-wide screen the width is min(930, 770) = 770, centred at x = 15.
        float width = Mathf.Min(930f, Screen.width - 30f);
        float height = Mathf.Min(610f, Screen.height - 30f);

        Rect window = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);

        // Main panel
        DrawBox(window, ColWindowBg, ColWindowBorder, 2f);
        // Inner 1-pixel border inset by 3 pixels, inside the 2-pixel gold outer border, giving a
        // double frame.
        DrawBorder(new Rect(window.x + 3, window.y + 3, window.width - 6, window.height - 6), ColWindowBorderInner, 1f);

        // Header banner
        Rect header = new Rect(window.x + 10f, window.y + 10f, window.width - 20f, 44f);
        DrawBox(header, ColCardHeaderBg, ColCardBorder, 1f);
        GUI.Label(new Rect(header.x + 15f, header.y + 4f, 360f, 22f), "✦ PEBBLE'S WORKSHOP ✦", GetTextStyle(15, true, TextAnchor.MiddleLeft, ColGoldText));
        GUI.Label(new Rect(header.x + 15f, header.y + 23f, 360f, 16f), "Artificer Golem • Packworks, Curios & Bank", GetTextStyle(11, false, TextAnchor.MiddleLeft, ColMutedText));

        // Real-time status stats
        Player player = Player.m_localPlayer;
        int pocketCoins = 0;
        if (player != null && player.GetInventory() != null)
        {
            // Coins are counted by the item's shared name, looked up from the coin prefab name
            // through PebbleBank.GetSharedName, because CountItems matches on shared names.
            pocketCoins = player.GetInventory().CountItems(PebbleBank.GetSharedName(PebbleBank.CoinItemName));
        }
        // Vault balance is a long while pocket coins are an int; both are shown with thousands
        // separators in the header summary.
        long vaultBalance = PebbleBank.Balance;
        // Computed every frame because it decides whether the Sell Gems header button appears at
        // all.
        int valuableGold = GetTotalValuablesGold(player);

        // Close button
        float btnX = header.xMax - 36f;
        // Header buttons are laid out right to left from btnX: close at header.xMax - 36, the gem
        // button 195 further left when present, then the coin summary 255 further left.
        Rect closeRect = new Rect(btnX, header.y + 7f, 30f, 30f);
        if (CustomButton(closeRect, "✕", new Color(0.24f, 0.12f, 0.12f, 0.9f), new Color(0.55f, 0.15f, 0.15f, 1f), ColWhiteText, 13, true, ColRedText))
        {
            Close();
            // Returning right after Close skips the rest of this frame's drawing, so no tab code
            // runs against the now null companion.
            return;
        }

        // Sell Gems button
        if (valuableGold > 0)
        {
            // Shifting btnX only when the gem button exists lets the coin summary slide right to
            // fill the space when there is nothing to sell.
            btnX -= 195f;
            Rect treasureBtn = new Rect(btnX, header.y + 7f, 188f, 30f);
            if (CustomButton(treasureBtn, $"💰 Sell Gems (+{valuableGold:N0}g)", new Color(0.18f, 0.45f, 0.25f, 0.95f), new Color(0.24f, 0.60f, 0.32f, 1f), ColWhiteText, 11, true, ColGreenText))
            {
                SellAllValuables(player);
            }
        }

        // Pocket / Vault Gold Summary Display
        btnX -= 255f;
        Rect coinsIndicator = new Rect(btnX, header.y + 7f, 245f, 30f);
        DrawBox(coinsIndicator, new Color(0.06f, 0.08f, 0.12f, 0.9f), ColCardBorder);
        // Uses rich-text color tags; GetTextStyle builds styles from the default label skin, which
        // is expected to render these tags.
        string goldStr = $"<color=#FFD760>Pocket:</color> {pocketCoins:N0}g   |   <color=#40C8FF>Bank:</color> {vaultBalance:N0}g";
        GUI.Label(coinsIndicator, goldStr, GetTextStyle(11, true, TextAnchor.MiddleCenter, ColWhiteText));

        // Tab selection nav
        Rect tabNavRect = new Rect(window.x + 10f, header.yMax + 8f, window.width - 20f, 34f);
        DrawTabNav(tabNavRect);

        // Body Content
        Rect bodyRect = new Rect(window.x + 10f, tabNavRect.yMax + 8f, window.width - 20f, window.height - (tabNavRect.yMax - window.y) - 45f);

        // Queried each frame so the sounder tab and the custom-tab offset follow whether the
        // Ominous prefab is currently registered.
        bool hasOminous = HasOminousInstalled();
        if (m_activeTab == 0)
        {
            DrawPackGolemTab(bodyRect, player);
        }
        else if (m_activeTab == 1)
        {
            DrawRareCuriosTab(bodyRect, player);
        }
        else if (m_activeTab == 2)
        {
            DrawSellTab(bodyRect, player);
        }
        else if (m_activeTab == 3)
        {
            DrawBankTab(bodyRect, player);
        }
        else if (m_activeTab == 4)
        {
            DrawPotionsTab(bodyRect, player);
        }
        else if (m_activeTab == 5)
        {
            DrawProvisionsTab(bodyRect, player);
        }
        else if (m_activeTab == 6)
        {
            // The bounties tab passes through DrawBounties, which reads the local player itself
            // rather than taking the player computed above.
            DrawBounties(bodyRect);
        }
        else if (hasOminous && m_activeTab == 7)
        {
            DrawSounderTab(bodyRect, player);
        }
        else
        {
            // Custom tabs follow the fixed tabs, so their index is the active tab minus 7, or
            // minus 8 when the sounder tab is present. Example: with Ominous installed, tab 9 maps
            // to CustomTabs[1].
            int customIndex = m_activeTab - (hasOminous ? 8 : 7);
            // An out-of-range index, such as one left over after the sounder tab disappears, draws
            // an empty body instead of throwing.
            if (customIndex >= 0 && customIndex < PebbleAPI.CustomTabs.Count)
            {
                // The callback draws into the same body rectangle; a custom tab with a null
                // callback shows nothing.
                PebbleAPI.CustomTabs[customIndex].RenderCallback?.Invoke(bodyRect);
            }
        }

        // Status message line at bottom of window
        Rect statusRect = new Rect(window.x + 12f, window.yMax - 28f, window.width - 24f, 20f);
        // The status line is drawn last so it sits above any body content that reaches the bottom.
        if (!string.IsNullOrEmpty(m_statusMessage))
        {
            GUI.Label(statusRect, m_statusMessage, GetTextStyle(11, false, TextAnchor.MiddleLeft, ColCyanText));
        }
    }

    /// <summary>
    /// Builds the tab labels in the same order OnGUI uses to dispatch, so label index and
    /// m_activeTab always agree; a click sets m_activeTab, which takes effect on the next GUI
    /// event.
    /// </summary>
    private void DrawTabNav(Rect r)
    {
        List<string> labels = new List<string>
        {
            "📦 PackGolem",
            "💎 Rare Curios",
            "💰 Sell Goods",
            "🏦 Pebble Bank",
            "🧪 Potions",
            "🎣 Provisions",
            "📜 Bounties"
        };
        // The sounder label is inserted before custom tabs, matching the extra offset OnGUI
        // applies to custom indices when Ominous is installed.
        if (HasOminousInstalled())
        {
            labels.Add("📡 Sounder");
        }
        foreach (CustomTab customTab in PebbleAPI.CustomTabs)
        {
            labels.Add(customTab.Title);
        }

        // Splits the bar evenly with 4-pixel gaps. Example: a 910-wide bar with 7 labels gives
        // (910 - 6 * 4) / 7 ≈ 126.6 pixels per tab.
        float tabWidth = (r.width - ((labels.Count - 1) * 4f)) / labels.Count;
        for (int i = 0; i < labels.Count; i++)
        {
            Rect btn = new Rect(r.x + (i * (tabWidth + 4f)), r.y, tabWidth, r.height);
            bool isActive = m_activeTab == i;

            Color bg = isActive ? new Color(0.22f, 0.28f, 0.38f, 1f) : new Color(0.10f, 0.13f, 0.18f, 0.85f);
            // The active tab keeps its colour on hover so only inactive tabs react to the mouse.
            Color hoverBg = isActive ? bg : new Color(0.16f, 0.21f, 0.29f, 0.95f);
            Color border = isActive ? ColGoldText : ColCardBorder;
            Color textCol = isActive ? ColGoldText : ColWhiteText;

            if (CustomButton(btn, labels[i], bg, hoverBg, textCol, 11, true, border))
            {
                m_activeTab = i;
            }
        }
    }

    /// <summary>
    /// Splits the body into two equal columns with a 12-pixel gutter; both columns need a non-null
    /// inventory, so nothing is drawn without one.
    /// </summary>
    private void DrawPackGolemTab(Rect r, Player player)
    {
        if (player == null || player.GetInventory() == null)
        {
            return;
        }

        // Example: a 910-wide body gives halfW = (910 - 12) / 2 = 449, with the right column
        // starting at x + 461.
        float halfW = (r.width - 12f) * 0.5f;
        Rect leftRect = new Rect(r.x, r.y, halfW, r.height);
        Rect rightRect = new Rect(r.x + halfW + 12f, r.y, halfW, r.height);

        // Left: Backpack
        DrawCard(leftRect, "✦ BACKPACK EXPANSION ✦", "Inventory Rows");
        // The subcard is inset 8 pixels each side and 34 from the top so it sits below the
        // 28-pixel card header.
        DrawBackpackSubcard(new Rect(leftRect.x + 8f, leftRect.y + 34f, leftRect.width - 16f, leftRect.height - 42f), player);

        // Right: Lift-harness
        DrawCard(rightRect, "✦ PEBBLE'S LIFT-HARNESS ✦", "Utility Exoskeleton");
        DrawLiftHarnessSubcard(new Rect(rightRect.x + 8f, rightRect.y + 34f, rightRect.width - 16f, rightRect.height - 42f), player);
    }

    /// <summary>
    /// Shows current and next backpack size, the material list for the next row from PebblePricing,
    /// and an upgrade button; stops early when upgrades are disabled in config or the row limit is
    /// reached.
    /// </summary>
    private void DrawBackpackSubcard(Rect r, Player player)
    {
        if (!PebbleSettings.PackUpgradesEnabled.Value)
        {
            GUI.Label(r, "Backpack upgrades are turned off in the Pebble config.");
            return;
        }

        Inventory inv = player.GetInventory();
        int currentRows = inv.GetHeight();
        // Capacity is rows times the inventory width. Example: with a width of 8, 4 rows give 32
        // slots and the next upgrade shows 5 rows, 40 slots.
        int currentSlots = currentRows * inv.GetWidth();
        int maxRows = PebbleSettings.MaxInventoryRows.Value;

        float curY = r.y + 6f;
        GUI.Label(new Rect(r.x, curY, r.width, 20f), $"Current Capacity: <color=#FFD760>{currentRows} Rows</color> ({currentSlots} slots)", GetTextStyle(13, true, TextAnchor.MiddleLeft, ColWhiteText));
        curY += 24f;

        // Also covers a configured maximum below the current size, so the button never appears
        // once rows meet or exceed the limit.
        if (currentRows >= maxRows)
        {
            GUI.Label(new Rect(r.x, curY + 20f, r.width, 40f), "✦ Maximum Backpack Capacity Reached! ✦\nYour pack cannot be expanded any further.", GetTextStyle(13, true, TextAnchor.MiddleCenter, ColGreenText));
            return;
        }

        int nextRows = currentRows + 1;
        int nextSlots = nextRows * inv.GetWidth();
        GUI.Label(new Rect(r.x, curY, r.width, 20f), $"Next Upgrade: <color=#40C8FF>{nextRows} Rows</color> ({nextSlots} slots) <color=#60E070>[+8 Slots]</color>", GetTextStyle(13, true, TextAnchor.MiddleLeft, ColCyanText));
        curY += 28f;

        GUI.Label(new Rect(r.x, curY, r.width, 18f), "Required Materials:", GetTextStyle(11, true, TextAnchor.MiddleLeft, ColMutedText));
        curY += 22f;

        // Get dynamic material requirements
        List<MatReq> reqs = GetBackpackRequirements(nextRows);
        // Starts true and is turned false by any short requirement, so the button colour and click
        // outcome reflect every listed material together.
        bool canAfford = true;

        for (int i = 0; i < reqs.Count; i++)
        {
            MatReq req = reqs[i];
            // Coin requirements are measured with PebbleBank.GetAvailableFunds, clamped from long
            // to int so the comparison stays in int range; other materials are counted in the
            // pocket by shared name.
            int count = req.Prefab == PebbleBank.CoinItemName ? (int)Math.Min(int.MaxValue, PebbleBank.GetAvailableFunds(player)) : inv.CountItems(PebbleBank.GetSharedName(req.Prefab));
            bool hasEnough = count >= req.Amount;
            if (!hasEnough)
            {
                canAfford = false;
            }

            Color c = hasEnough ? ColGreenText : ColRedText;
            string status = hasEnough ? "✓" : "✗";
            // The '(Pocket + Vault)' suffix is shown only when bank purchasing is on and the vault
            // has a positive balance, the case in which coins beyond the pocket count toward the
            // total.
            string str = req.Prefab == PebbleBank.CoinItemName && PebbleBank.UseBankForPurchases && PebbleBank.Balance > 0 
                ? $"{status} {req.Name}: {count:N0} / {req.Amount:N0} (Pocket + Vault)" 
                : $"{status} {req.Name}: {count:N0} / {req.Amount:N0}";

            Rect matRect = new Rect(r.x, curY, r.width, 24f);
            DrawBox(matRect, new Color(0.06f, 0.08f, 0.12f, 0.8f), new Color(0.18f, 0.22f, 0.30f, 0.6f), 1f);
            GUI.Label(new Rect(r.x + 8f, curY + 2f, r.width - 16f, 20f), str, GetTextStyle(11, true, TextAnchor.MiddleLeft, c));
            curY += 28f;
        }

        curY += 12f;
        // The button is anchored 46 pixels above the subcard bottom regardless of how many
        // requirement rows were drawn above it.
        Rect buyRect = new Rect(r.x + 20f, r.yMax - 46f, r.width - 40f, 38f);
        Color btnBg = canAfford ? new Color(0.18f, 0.45f, 0.25f, 0.95f) : new Color(0.15f, 0.18f, 0.22f, 0.8f);
        Color btnHoverBg = canAfford ? new Color(0.24f, 0.60f, 0.32f, 1f) : btnBg;
        Color btnBorder = canAfford ? ColGreenText : ColCardBorder;

        if (CustomButton(buyRect, $"UPGRADE TO {nextRows} ROWS (+8 SLOTS)", btnBg, btnHoverBg, canAfford ? ColWhiteText : ColMutedText, 12, true, btnBorder))
        {
            // canAfford was computed during this same draw pass, so the click is judged against
            // the counts shown on screen this frame.
            if (canAfford)
            {
                ExecuteBackpackUpgrade(player, nextRows, reqs);
            }
            else
            {
                SetStatus("You do not have the required materials in your inventory or vault.");
                TriggerBrokeDialog();
            }
        }
    }

    /// <summary>
    /// Thin pass-through to PebblePricing; the target row count selects the requirement list.
    /// </summary>
    private List<MatReq> GetBackpackRequirements(int targetRow)
    {
        return PebblePricing.GetBackpackRequirements(targetRow);
    }

    /// <summary>
    /// Consumes each requirement in list order, coins through PebbleBank.DeductFunds and materials
    /// by shared name, then grows the inventory to nextRows and marks the visit as a purchase. It
    /// relies on the caller having checked affordability; the results of the removal calls are not
    /// inspected.
    /// </summary>
    private void ExecuteBackpackUpgrade(Player player, int nextRows, List<MatReq> reqs)
    {
        Inventory inv = player.GetInventory();

        // Consume materials
        foreach (MatReq req in reqs)
        {
            if (req.Prefab == PebbleBank.CoinItemName)
            {
                PebbleBank.DeductFunds(player, req.Amount);
            }
            else
            {
                inv.RemoveItem(PebbleBank.GetSharedName(req.Prefab), req.Amount);
            }
        }

        // Upgrade inventory size
        player.SetInventorySize(nextRows);

        // Visual and Message Feedback
        player.Message(MessageHud.MessageType.Center, $"<color=orange>✦ Pebble reinforced your backpack to {nextRows} rows! ✦</color>");
        SetStatus($"Backpack upgraded to {nextRows} rows (+8 slots)!");

        m_hasPurchased = true;
        TriggerPurchaseDialog();
    }

    /// <summary>
    /// Either offers the tier-1 harness craft when no harness is carried, or shows the carried
    /// harness's tier, bonuses and the next tier's cost; tier 5 is the top and shows a completion
    /// message instead of a button.
    /// </summary>
    private void DrawLiftHarnessSubcard(Rect r, Player player)
    {
        if (!PebbleSettings.LiftBeltEnabled.Value)
        {
            GUI.Label(r, "The Lift-Harness is turned off in the Pebble config.");
            return;
        }

        Inventory inv = player.GetInventory();
        // The harness is found by scanning the inventory, so it counts whether equipped or just
        // carried.
        ItemDrop.ItemData belt = FindLiftBelt(inv);

        float curY = r.y + 6f;

        if (belt == null)
        {
            // Craft Tier 1 Harness
            GUI.Label(new Rect(r.x, curY, r.width, 20f), "Status: <color=#FF8040>Not Owned</color>", GetTextStyle(13, true, TextAnchor.MiddleLeft, ColWhiteText));
            curY += 24f;
            GUI.Label(new Rect(r.x, curY, r.width, 36f), "Craft Pebble's Lift-Harness to expand carry weight and reduce sprinting fatigue when laden.", GetTextStyle(11, false, TextAnchor.MiddleLeft, ColMutedText));
            curY += 40f;

            GUI.Label(new Rect(r.x, curY, r.width, 18f), "Tier 1 Forging Materials:", GetTextStyle(11, true, TextAnchor.MiddleLeft, ColMutedText));
            curY += 22f;

            List<MatReq> craftReqs = GetBeltCraftRequirements();
            bool canAfford = true;

        foreach (MatReq req in craftReqs)
        {
            int count = req.Prefab == PebbleBank.CoinItemName ? (int)Math.Min(int.MaxValue, PebbleBank.GetAvailableFunds(player)) : inv.CountItems(PebbleBank.GetSharedName(req.Prefab));
            bool hasEnough = count >= req.Amount;
            if (!hasEnough)
            {
                canAfford = false;
            }

            Color c = hasEnough ? ColGreenText : ColRedText;
            string str = req.Prefab == PebbleBank.CoinItemName && PebbleBank.UseBankForPurchases && PebbleBank.Balance > 0 
                ? $"{(hasEnough ? "✓" : "✗")} {req.Name}: {count:N0} / {req.Amount:N0} (Pocket + Vault)" 
                : $"{(hasEnough ? "✓" : "✗")} {req.Name}: {count:N0} / {req.Amount:N0}";

            Rect matRect = new Rect(r.x, curY, r.width, 24f);
            DrawBox(matRect, new Color(0.06f, 0.08f, 0.12f, 0.8f), new Color(0.18f, 0.22f, 0.30f, 0.6f), 1f);
            GUI.Label(new Rect(r.x + 8f, curY + 2f, r.width - 16f, 20f), str, GetTextStyle(11, true, TextAnchor.MiddleLeft, c));
            curY += 28f;
        }

            Rect forgeRect = new Rect(r.x + 20f, r.yMax - 46f, r.width - 40f, 38f);
            Color forgeBg = canAfford ? new Color(0.18f, 0.45f, 0.25f, 0.95f) : new Color(0.15f, 0.18f, 0.22f, 0.8f);
            // Hover colour is the base colour scaled by 1.2; Color multiplication also scales
            // alpha, which can exceed 1 and is clamped when drawn.
            Color forgeHover = forgeBg * 1.2f;
            Color forgeBorder = canAfford ? ColGreenText : ColCardBorder;

            if (CustomButton(forgeRect, "FORGE LIFT-HARNESS (TIER 1)", forgeBg, forgeHover, canAfford ? ColWhiteText : ColMutedText, 12, true, forgeBorder))
            {
                if (canAfford)
                {
                    // Deduct materials
                    foreach (MatReq req in craftReqs)
                    {
                        if (req.Prefab == PebbleBank.CoinItemName)
                        {
                            PebbleBank.DeductFunds(player, req.Amount);
                        }
                        else
                        {
                            inv.RemoveItem(PebbleBank.GetSharedName(req.Prefab), req.Amount);
                        }
                    }

                    // Spawn Tier 1 Belt
                    AddItemToInventory(player, PebbleLiftBelt.PrefabName, 1, 1);
                    player.Message(MessageHud.MessageType.Center, "<color=orange>✦ Pebble forged your Lift-Harness! ✦</color>");
                    SetStatus("Pebble's Lift-Harness forged!");
                    m_hasPurchased = true;
                    TriggerPurchaseDialog();
                }
                else
                {
                    SetStatus("Missing materials or funds to forge harness.");
                    TriggerBrokeDialog();
                }
            }
        }
        else
        {
            // The item's quality is used directly as the harness tier, both for display and for
            // picking the next tier.
            int currentQuality = belt.m_quality;
            float bonus = SE_PebbleBelt.GetWeightBonusForQuality(currentQuality);
            // Config value is a fraction shown as a whole percent. Example: 0.25 becomes 25 and
            // displays as -25% sprint fatigue.
            int reducePct = Mathf.RoundToInt(PebbleSettings.BeltStaminaReduction.Value * 100f);

            GUI.Label(new Rect(r.x, curY, r.width, 20f), $"Current Harness: <color=#FFD760>Tier {currentQuality} / 5</color>", GetTextStyle(13, true, TextAnchor.MiddleLeft, ColWhiteText));
            curY += 22f;
            GUI.Label(new Rect(r.x, curY, r.width, 20f), $"Bonus: <color=#40C8FF>+{(int)bonus} kg</color> Carry Weight | <color=#60E070>-{reducePct}%</color> Sprint Fatigue", GetTextStyle(11, false, TextAnchor.MiddleLeft, ColWhiteText));
            curY += 28f;

            if (currentQuality >= 5)
            {
                GUI.Label(new Rect(r.x, curY + 20f, r.width, 40f), "✦ Masterwork Lift-Harness (Tier 5) ✦\nYour harness is at its absolute pinnacle.", GetTextStyle(13, true, TextAnchor.MiddleCenter, ColGreenText));
                return;
            }

            int nextQuality = currentQuality + 1;
            float nextBonus = SE_PebbleBelt.GetWeightBonusForQuality(nextQuality);
            GUI.Label(new Rect(r.x, curY, r.width, 20f), $"Next Upgrade: <color=#40C8FF>Tier {nextQuality}</color> (+{(int)nextBonus} kg carry weight)", GetTextStyle(12, true, TextAnchor.MiddleLeft, ColCyanText));
            curY += 26f;

            // Requirements come from PebblePricing keyed by the tier being bought, not the current
            // one.
            List<MatReq> upgradeReqs = GetBeltUpgradeRequirements(nextQuality);
            bool canAfford = true;

            foreach (MatReq req in upgradeReqs)
            {
                int count = req.Prefab == PebbleBank.CoinItemName ? (int)Math.Min(int.MaxValue, PebbleBank.GetAvailableFunds(player)) : inv.CountItems(PebbleBank.GetSharedName(req.Prefab));
                bool hasEnough = count >= req.Amount;
                if (!hasEnough)
                {
                    canAfford = false;
                }

                Color c = hasEnough ? ColGreenText : ColRedText;
                string str = req.Prefab == PebbleBank.CoinItemName && PebbleBank.UseBankForPurchases && PebbleBank.Balance > 0 
                    ? $"{(hasEnough ? "✓" : "✗")} {req.Name}: {count:N0} / {req.Amount:N0} (Pocket + Vault)" 
                    : $"{(hasEnough ? "✓" : "✗")} {req.Name}: {count:N0} / {req.Amount:N0}";

                Rect matRect = new Rect(r.x, curY, r.width, 24f);
                DrawBox(matRect, new Color(0.06f, 0.08f, 0.12f, 0.8f), new Color(0.18f, 0.22f, 0.30f, 0.6f), 1f);
                GUI.Label(new Rect(r.x + 8f, curY + 2f, r.width - 16f, 20f), str, GetTextStyle(11, true, TextAnchor.MiddleLeft, c));
                curY += 28f;
            }

            Rect upgradeRect = new Rect(r.x + 20f, r.yMax - 46f, r.width - 40f, 38f);
            Color upBtnBg = canAfford ? new Color(0.18f, 0.45f, 0.25f, 0.95f) : new Color(0.15f, 0.18f, 0.22f, 0.8f);
            Color upBtnHover = upBtnBg * 1.2f;
            Color upBtnBorder = canAfford ? ColGreenText : ColCardBorder;

            if (CustomButton(upgradeRect, $"UPGRADE HARNESS TO TIER {nextQuality}", upBtnBg, upBtnHover, canAfford ? ColWhiteText : ColMutedText, 12, true, upBtnBorder))
            {
                if (canAfford)
                {
                    // Deduct materials
                    foreach (MatReq req in upgradeReqs)
                    {
                        if (req.Prefab == PebbleBank.CoinItemName)
                        {
                            PebbleBank.DeductFunds(player, req.Amount);
                        }
                        else
                        {
                            inv.RemoveItem(PebbleBank.GetSharedName(req.Prefab), req.Amount);
                        }
                    }

                    // Set quality
                    belt.m_quality = nextQuality;
                    player.Message(MessageHud.MessageType.Center, $"<color=orange>✦ Pebble upgraded Lift-Harness to Tier {nextQuality}! ✦</color>");
                    SetStatus($"Harness upgraded to Tier {nextQuality}!");
                    m_hasPurchased = true;
                    TriggerPurchaseDialog();
                }
                else
                {
                    SetStatus("Missing materials or funds to upgrade harness.");
                    TriggerBrokeDialog();
                }
            }
        }
    }

    private List<MatReq> GetBeltUpgradeRequirements(int targetQuality)
    {
        return PebblePricing.GetBeltUpgradeRequirements(targetQuality);
    }

    private List<MatReq> GetBeltCraftRequirements()
    {
        return PebblePricing.GetBeltCraftRequirements();
    }

    /// <summary>
    /// Matches by drop prefab name first or by shared name, so a harness without a drop prefab
    /// reference is still found; returns the first match, or null for a null inventory or no match.
    /// </summary>
    private ItemDrop.ItemData FindLiftBelt(Inventory inv)
    {
        if (inv == null)
        {
            return null;
        }

        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if ((item.m_dropPrefab != null && item.m_dropPrefab.name == PebbleLiftBelt.PrefabName) || item.m_shared.m_name == PebbleLiftBelt.ItemName)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Scrollable list of PebblePricing rare curios, each with buy x1 and buy x5 buttons. Funds are
    /// read once per draw, and both buttons always call BuyShopItem, which repeats the funds check
    /// and refuses if it fails.
    /// </summary>
    private void DrawRareCuriosTab(Rect r, Player player)
    {
        if (!PebbleSettings.RareCuriosEnabled.Value)
        {
            GUI.Label(r, "Rare Curios are turned off in the Pebble config.");
            return;
        }

        DrawCard(r, "✦ RARE CURIOS & BOSS OFFERINGS ✦", "Hard-to-Farm Items & Catalysts");

        Rect scrollRect = new Rect(r.x + 8f, r.y + 36f, r.width - 16f, r.height - 44f);
        long availableFunds = PebbleBank.GetAvailableFunds(player);

        float entryH = 46f;
        // Content height is one 46-pixel row plus a 6-pixel gap per entry, so the scroll range
        // grows with the pricing list. Example: 10 curios give a 520-pixel view.
        float viewHeight = PebblePricing.Data.RareCurios.Count * (entryH + 6f);
        // The view is 16 pixels narrower than the scroll area, leaving room for the vertical
        // scrollbar.
        Rect viewRect = new Rect(0f, 0f, scrollRect.width - 16f, viewHeight);

        m_curiosScroll = GUI.BeginScrollView(scrollRect, m_curiosScroll, viewRect);
        float curY = 0f;

        for (int i = 0; i < PebblePricing.Data.RareCurios.Count; i++)
        {
            var entry = PebblePricing.Data.RareCurios[i];
            Rect eRect = new Rect(0f, curY, viewRect.width, entryH);
            DrawBox(eRect, ColCardBg, ColCardBorder, 1f);

            GUI.Label(new Rect(eRect.x + 10f, eRect.y + 4f, 320f, 18f), entry.Name, GetTextStyle(12, true, TextAnchor.MiddleLeft, ColGoldText));
            GUI.Label(new Rect(eRect.x + 10f, eRect.y + 22f, 350f, 16f), entry.Desc, GetTextStyle(10, false, TextAnchor.MiddleLeft, ColMutedText));
            GUI.Label(new Rect(eRect.xMax - 220f, eRect.y + 12f, 80f, 20f), $"{entry.Price} Coins", GetTextStyle(12, true, TextAnchor.MiddleRight, ColWhiteText));

            // Quantity Purchase buttons
            bool can1 = availableFunds >= entry.Price;
            // The x5 check multiplies the unit price by five, matching the scaling BuyShopItem
            // applies to non-bundle prefabs.
            bool can5 = availableFunds >= (entry.Price * 5);

            Rect buy1Rect = new Rect(eRect.xMax - 130f, eRect.y + 9f, 56f, 28f);
            Rect buy5Rect = new Rect(eRect.xMax - 66f, eRect.y + 9f, 56f, 28f);

            Color b1Bg = can1 ? new Color(0.18f, 0.40f, 0.25f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);
            Color b5Bg = can5 ? new Color(0.18f, 0.40f, 0.25f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);

            if (CustomButton(buy1Rect, "Buy x1", b1Bg, b1Bg * 1.2f, can1 ? ColWhiteText : ColMutedText, 11, true, can1 ? ColGreenText : ColCardBorder))
            {
                BuyShopItem(player, entry.Prefab, entry.Name, entry.Price, 1);
            }

            if (CustomButton(buy5Rect, "Buy x5", b5Bg, b5Bg * 1.2f, can5 ? ColWhiteText : ColMutedText, 11, true, can5 ? ColGreenText : ColCardBorder))
            {
                BuyShopItem(player, entry.Prefab, entry.Name, entry.Price, 5);
            }

            curY += entryH + 6f;
        }

        GUI.EndScrollView();
    }

    /// <summary>
    /// Two sections: a one-click sale of all valuables, and a searchable barter catalogue built
    /// fresh each frame by filtering, then sorting PebblePricing barter entries against the
    /// player's inventory.
    /// </summary>
    private void DrawSellTab(Rect r, Player player)
    {
        if (!PebbleSettings.SellTabEnabled.Value)
        {
            GUI.Label(r, "Sales are turned off in the Pebble config.");
            return;
        }

        if (player == null || player.GetInventory() == null)
        {
            return;
        }

        Inventory inv = player.GetInventory();

        // Quick Treasure Chest block
        Rect treasureHeader = new Rect(r.x, r.y, r.width, 68f);
        DrawCard(treasureHeader, "✦ QUICK TREASURE SALE ✦", "Gold & Gems");

        // Uses the same valuation as the header Sell Gems button, so both show the same total.
        int goldVal = GetTotalValuablesGold(player);
        GUI.Label(new Rect(treasureHeader.x + 12f, treasureHeader.y + 32f, treasureHeader.width - 240f, 26f), "Instantly sell all Rubies, Amber, Amber Pearls, and Silver Necklaces for their full gold value.", GetTextStyle(11, false, TextAnchor.MiddleLeft, ColMutedText));

        Rect sellGemsRect = new Rect(treasureHeader.xMax - 220f, treasureHeader.y + 30f, 210f, 30f);
        bool hasGems = goldVal > 0;
        Color gBg = hasGems ? new Color(0.18f, 0.45f, 0.25f, 0.95f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);
        string gLabel = hasGems ? $"💰 SELL ALL TREASURES (+{goldVal:N0}g)" : "No Treasures in Inventory";

        if (CustomButton(sellGemsRect, gLabel, gBg, gBg * 1.2f, hasGems ? ColWhiteText : ColMutedText, 11, true, hasGems ? ColGreenText : ColCardBorder))
        {
            if (hasGems)
            {
                SellAllValuables(player);
            }
        }

        // Barter catalogue
        float barterY = treasureHeader.yMax + 8f;
        Rect barterCard = new Rect(r.x, barterY, r.width, r.height - (barterY - r.y));
        DrawCard(barterCard, "✦ SEARCHABLE TRADE CATALOGUE & BARTER ✦", "Pebble's Trade Exchange");

        // Search bar & filter
        Rect searchBar = new Rect(barterCard.x + 8f, barterCard.y + 32f, barterCard.width - 16f, 30f);
        DrawBox(searchBar, new Color(0.06f, 0.08f, 0.12f, 0.9f), ColCardBorder, 1f);
        GUI.Label(new Rect(searchBar.x + 8f, searchBar.y + 5f, 65f, 20f), "🔍 Search:", GetTextStyle(11, true, TextAnchor.MiddleLeft, ColGoldText));

        Rect textBoxRect = new Rect(searchBar.x + 75f, searchBar.y + 4f, 210f, 22f);
        // GUI.TextField returns the edited string, which must be stored back or typing would be
        // lost on the next event.
        m_sellSearchFilter = GUI.TextField(textBoxRect, m_sellSearchFilter, GetTextFieldStyle());

        if (!string.IsNullOrEmpty(m_sellSearchFilter))
        {
            Rect clearBtn = new Rect(textBoxRect.xMax + 4f, searchBar.y + 4f, 22f, 22f);
            if (CustomButton(clearBtn, "✕", new Color(0.25f, 0.12f, 0.12f, 0.9f), new Color(0.5f, 0.15f, 0.15f, 1f), ColWhiteText, 10, true, ColRedText))
            {
                m_sellSearchFilter = "";
            }
        }

        Rect pocketToggleRect = new Rect(searchBar.xMax - 170f, searchBar.y + 4f, 162f, 22f);
        string toggleLabel = m_sellOnlyInPocket ? "Filter: [In Pocket Only]" : "Filter: [All Pebble Buys]";
        Color togBg = m_sellOnlyInPocket ? new Color(0.18f, 0.35f, 0.45f, 0.95f) : new Color(0.12f, 0.15f, 0.20f, 0.85f);

        if (CustomButton(pocketToggleRect, toggleLabel, togBg, togBg * 1.2f, ColWhiteText, 10, true, ColCyanText))
        {
            m_sellOnlyInPocket = !m_sellOnlyInPocket;
        }

        Rect catalogueRect = new Rect(barterCard.x + 8f, searchBar.yMax + 6f, barterCard.width - 16f, barterCard.height - (searchBar.yMax - barterCard.y) - 10f);

        List<BarterOption> availableBarters = new List<BarterOption>();
        // Filtering is case-insensitive and ignores surrounding spaces; an empty filter keeps
        // every entry.
        string filterLower = (m_sellSearchFilter ?? "").Trim().ToLowerInvariant();

        foreach (BarterOption opt in PebblePricing.Data.Barter)
        {
            int count = inv.CountItems(PebbleBank.GetSharedName(opt.Prefab));
            if (m_sellOnlyInPocket && count == 0)
            {
                continue;
            }

            // A term matches if it appears anywhere in the display name, category or prefab name.
            // Example: "wood" matches an entry whose category contains "Wood" even if its name
            // does not.
            if (string.IsNullOrEmpty(filterLower) || opt.Name.ToLowerInvariant().Contains(filterLower) || opt.Category.ToLowerInvariant().Contains(filterLower) || opt.Prefab.ToLowerInvariant().Contains(filterLower))
            {
                availableBarters.Add(opt);
            }
        }

        // Sort available bundles first
        availableBarters.Sort((a, b) =>
        {
            // Counts are re-read inside the comparator, so each comparison queries the inventory
            // twice.
            int countA = inv.CountItems(PebbleBank.GetSharedName(a.Prefab));
            int countB = inv.CountItems(PebbleBank.GetSharedName(b.Prefab));
            bool aHas = countA >= a.BundleSize;
            bool bHas = countB >= b.BundleSize;

            if (aHas != bHas)
            {
                return bHas.CompareTo(aHas);
            }

            if ((countA > 0) != (countB > 0))
            {
                return (countB > 0).CompareTo(countA > 0);
            }

            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });

        // The empty message depends on the pocket filter, since with the filter on an empty list
        // can mean nothing is carried rather than no search match.
        if (availableBarters.Count == 0)
        {
            string emptyMsg = m_sellOnlyInPocket ? "You have no tradeable surplus materials in your inventory." : "No barter items matched your search filter.";
            GUI.Label(new Rect(catalogueRect.x, catalogueRect.y + 40f, catalogueRect.width, 30f), emptyMsg, GetTextStyle(12, false, TextAnchor.MiddleCenter, ColMutedText));
            return;
        }

        float listEntryH = 44f;
        float viewHeight = availableBarters.Count * (listEntryH + 6f);
        Rect viewRect = new Rect(0f, 0f, catalogueRect.width - 16f, viewHeight);

        m_sellScroll = GUI.BeginScrollView(catalogueRect, m_sellScroll, viewRect);
        float curY = 0f;

        for (int i = 0; i < availableBarters.Count; i++)
        {
            var opt = availableBarters[i];
            Rect eRect = new Rect(0f, curY, viewRect.width, listEntryH);
            DrawBox(eRect, ColCardBg, ColCardBorder, 1f);

            int count = inv.CountItems(PebbleBank.GetSharedName(opt.Prefab));
            bool canFulfill = count >= opt.BundleSize;

            string bundleStr = opt.BundleSize > 1 ? $"{opt.Name} (Bundle of {opt.BundleSize})" : opt.Name;
            Color nameCol = count > 0 ? ColGoldText : ColWhiteText;
            GUI.Label(new Rect(eRect.x + 10f, eRect.y + 4f, 260f, 18f), bundleStr, GetTextStyle(12, true, TextAnchor.MiddleLeft, nameCol));
            GUI.Label(new Rect(eRect.x + 10f, eRect.y + 22f, 260f, 16f), $"[{opt.Category}]  Pebble pays <color=#FFD760>{opt.CoinPayout} Coins</color> per bundle", GetTextStyle(10, false, TextAnchor.MiddleLeft, ColMutedText));

            Color ownedCol = canFulfill ? ColGreenText : ((count > 0) ? ColGoldText : ColMutedText);
            string owned = count > 0 ? $"Carrying: {count}" : "Not in pocket";
            GUI.Label(new Rect(eRect.xMax - 320f, eRect.y + 12f, 100f, 20f), owned, GetTextStyle(11, true, TextAnchor.MiddleRight, ownedCol));

            // Barter Buttons
            Rect singleRect = new Rect(eRect.xMax - 215f, eRect.y + 8f, 105f, 28f);
            Rect bulkRect = new Rect(eRect.xMax - 105f, eRect.y + 8f, 95f, 28f);

            Color btnBg = canFulfill ? new Color(0.18f, 0.40f, 0.25f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);
            // Whole bundles only. Example: carrying 23 with a bundle of 10 paying 15 gives (23 /
            // 10) * 15 = 30; a bundle size of zero shows 0 rather than dividing.
            int bulkPayout = opt.BundleSize > 0 ? (count / opt.BundleSize) * opt.CoinPayout : 0;
            // When a full bundle is not carried the button label shows how many are needed instead
            // of a price.
            string singleLabel = canFulfill ? (opt.BundleSize > 1 ? $"Sell {opt.BundleSize} (+{opt.CoinPayout}g)" : $"Sell 1 (+{opt.CoinPayout}g)") : $"Need {opt.BundleSize}";

            if (CustomButton(singleRect, singleLabel, btnBg, btnBg * 1.2f, canFulfill ? ColWhiteText : ColMutedText, 11, true, canFulfill ? ColGreenText : ColCardBorder))
            {
                if (canFulfill)
                {
                    SellSurplusItem(player, opt.Prefab, opt.BundleSize, opt.CoinPayout, false);
                }
            }

            if (CustomButton(bulkRect, $"Sell All (+{bulkPayout}g)", btnBg, btnBg * 1.2f, canFulfill ? ColWhiteText : ColMutedText, 11, true, canFulfill ? ColGreenText : ColCardBorder))
            {
                if (canFulfill)
                {
                    SellSurplusItem(player, opt.Prefab, opt.BundleSize, opt.CoinPayout, true);
                }
            }

            curY += listEntryH + 6f;
        }

        GUI.EndScrollView();
    }

    /// <summary>
    /// Sells one bundle, or every whole bundle when sellAll is set, removing items by shared name
    /// and paying coins into the pocket through AddItemToInventory. Leftover items short of a
    /// bundle stay in the inventory.
    /// </summary>
    private void SellSurplusItem(Player player, string prefab, int bundleSize, int unitPayout, bool sellAll)
    {
        if (player == null || player.GetInventory() == null)
        {
            return;
        }

        Inventory inv = player.GetInventory();
        int pocketCount = inv.CountItems(PebbleBank.GetSharedName(prefab));

        // Refuses when not even one bundle is carried, so at least one full bundle is always sold
        // past this point.
        if (pocketCount < bundleSize)
        {
            SetStatus($"Not enough items to complete a bundle of {bundleSize}.");
            return;
        }

        // Example: 23 carried, bundle 10, payout 15. sellAll sells 20 for (20 / 10) * 15 = 30
        // coins; a single sale sells 10 for 15 and leaves 13.
        int sellQuantity = sellAll ? (pocketCount / bundleSize) * bundleSize : bundleSize;
        int payout = (sellQuantity / bundleSize) * unitPayout;

        // Consume items
        inv.RemoveItem(PebbleBank.GetSharedName(prefab), sellQuantity);

        // Pay Coins
        AddItemToInventory(player, PebbleBank.CoinItemName, payout);

        // Visual feedback
        player.Message(MessageHud.MessageType.Center, $"<color=orange>✦ Sold {sellQuantity}x {prefab} for +{payout} Coins! ✦</color>");
        SetStatus($"Sold {sellQuantity}x {prefab} for {payout} Coins!");
    }

    /// <summary>
    /// Sums the coin value of sellable treasure: any non-coin item with a positive shared value
    /// counts at value times stack, and only items with no shared value fall back to the fixed
    /// prices for the four named prefabs.
    /// </summary>
    private int GetTotalValuablesGold(Player player)
    {
        if (player == null || player.GetInventory() == null)
        {
            return 0;
        }

        int totalGold = 0;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // Coins are excluded by shared name so the player's own money is never counted as
            // treasure. Because this test only looks at m_value, any non-coin item with a positive
            // value is included, not just gems.
            if (item.m_shared.m_name != "$item_coins" && item.m_shared.m_value > 0)
            {
                totalGold += item.m_shared.m_value * item.m_stack;
            }
            else if (item.m_dropPrefab != null)
            {
                string prefab = item.m_dropPrefab.name;
                if (prefab == "Ruby")
                {
                    // Example: a stack of 3 Ruby whose shared value is zero adds 3 * 20 = 60.
                    totalGold += 20 * item.m_stack;
                }
                else if (prefab == "Amber")
                {
                    totalGold += 5 * item.m_stack;
                }
                else if (prefab == "AmberPearl")
                {
                    totalGold += 10 * item.m_stack;
                }
                else if (prefab == "SilverNecklace")
                {
                    totalGold += 30 * item.m_stack;
                }
            }
        }
        return totalGold;
    }

    /// <summary>
    /// Applies the same valuation as GetTotalValuablesGold but item by item, collecting matches
    /// first and removing them afterwards so the inventory's item list is not changed while it is
    /// being enumerated.
    /// </summary>
    private void SellAllValuables(Player player)
    {
        if (player == null || player.GetInventory() == null)
        {
            return;
        }

        Inventory inv = player.GetInventory();
        List<ItemDrop.ItemData> toRemove = new List<ItemDrop.ItemData>();
        int totalGold = 0;
        int totalCount = 0;

        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            int val = 0;
            if (item.m_shared.m_name != "$item_coins" && item.m_shared.m_value > 0)
            {
                val = item.m_shared.m_value;
            }
            else if (item.m_dropPrefab != null)
            {
                string prefab = item.m_dropPrefab.name;
                if (prefab == "Ruby")
                {
                    val = 20;
                }
                else if (prefab == "Amber")
                {
                    val = 5;
                }
                else if (prefab == "AmberPearl")
                {
                    val = 10;
                }
                else if (prefab == "SilverNecklace")
                {
                    val = 30;
                }
            }

            if (val > 0)
            {
                totalGold += val * item.m_stack;
                // Counts individual items rather than stacks, so the message reports the total
                // number of treasures sold.
                totalCount += item.m_stack;
                toRemove.Add(item);
            }
        }

        // Items are removed and coins paid only when something was found; otherwise the inventory
        // is left as is.
        if (totalGold > 0)
        {
            foreach (ItemDrop.ItemData item in toRemove)
            {
                inv.RemoveItem(item);
            }
            // Payment goes to the pocket as coin items, not to the vault.
            AddItemToInventory(player, PebbleBank.CoinItemName, totalGold);
            player.Message(MessageHud.MessageType.Center, $"<color=orange>✦ Sold {totalCount} treasures for +{totalGold} Coins! ✦</color>");
            SetStatus($"Sold {totalCount} treasures for {totalGold} Coins!");
        }
        else
        {
            SetStatus("No treasures to sell.");
        }
    }

    /// <summary>
    /// Builds the bank view from three figures read once per draw: pocket coins, vault balance and
    /// combined available funds. It then lays out four stat boxes, the direct-pay toggle and
    /// deposit and withdraw columns.
    /// </summary>
    private void DrawBankTab(Rect r, Player player)
    {
        if (player == null || player.GetInventory() == null)
        {
            return;
        }

        int pocketCoins = player.GetInventory().CountItems(PebbleBank.GetSharedName(PebbleBank.CoinItemName));
        long bankBalance = PebbleBank.Balance;
        long availableFunds = PebbleBank.GetAvailableFunds(player);
        // Display figure only: each banked coin is shown as 0.1 kg not carried. Example: a balance
        // of 1,234 shows -123.4 kg.
        float curInventoryWeightSaved = bankBalance * 0.1f;

        // 1. Top Summary Card
        float summaryHeight = 136f;
        Rect summaryCard = new Rect(r.x, r.y, r.width, summaryHeight);
        DrawCard(summaryCard, "✦ PEBBLE'S VAULT & TREASURY ✦", "Server-Wide Gold Storage");

        float curY = summaryCard.y + 34f;
        float gap = 6f;
        // Four equal boxes with three 6-pixel gaps inside 8-pixel margins. Example: a 910-wide
        // card gives (910 - 16 - 18) / 4 = 219 pixels per box.
        float statBoxW = (summaryCard.width - 16f - (gap * 3f)) / 4f;

        // Stat Box 1: Bank Balance
        Rect statBank = new Rect(summaryCard.x + 8f, curY, statBoxW, 52f);
        DrawBox(statBank, new Color(0.06f, 0.08f, 0.12f, 0.85f), ColCardBorder, 1f);
        GUI.Label(new Rect(statBank.x + 8f, statBank.y + 4f, statBank.width - 16f, 16f), "VAULT BALANCE", GetTextStyle(10, true, TextAnchor.MiddleLeft, ColGoldText));
        GUI.Label(new Rect(statBank.x + 8f, statBank.y + 22f, statBank.width - 16f, 24f), $"{bankBalance:N0} g", GetTextStyle(15, true, TextAnchor.MiddleLeft, ColGoldText));

        // Stat Box 2: Pocket Balance
        Rect statPocket = new Rect(statBank.xMax + gap, curY, statBoxW, 52f);
        DrawBox(statPocket, new Color(0.06f, 0.08f, 0.12f, 0.85f), ColCardBorder, 1f);
        GUI.Label(new Rect(statPocket.x + 8f, statPocket.y + 4f, statPocket.width - 16f, 16f), "IN POCKET", GetTextStyle(10, true, TextAnchor.MiddleLeft, ColMutedText));
        GUI.Label(new Rect(statPocket.x + 8f, statPocket.y + 22f, statPocket.width - 16f, 24f), $"{pocketCoins:N0} g", GetTextStyle(15, true, TextAnchor.MiddleLeft, ColWhiteText));

        // Stat Box 3: Purchasing Power
        Rect statPower = new Rect(statPocket.xMax + gap, curY, statBoxW, 52f);
        DrawBox(statPower, new Color(0.06f, 0.08f, 0.12f, 0.85f), ColCardBorder, 1f);
        GUI.Label(new Rect(statPower.x + 8f, statPower.y + 4f, statPower.width - 16f, 16f), "PURCHASING POWER", GetTextStyle(10, true, TextAnchor.MiddleLeft, ColCyanText));
        GUI.Label(new Rect(statPower.x + 8f, statPower.y + 22f, statPower.width - 16f, 24f), $"{availableFunds:N0} g", GetTextStyle(15, true, TextAnchor.MiddleLeft, ColCyanText));

        // Stat Box 4: Backpack Weight Burden Saved
        Rect statWeight = new Rect(statPower.xMax + gap, curY, statBoxW, 52f);
        DrawBox(statWeight, new Color(0.06f, 0.08f, 0.12f, 0.85f), ColCardBorder, 1f);
        GUI.Label(new Rect(statWeight.x + 8f, statWeight.y + 4f, statWeight.width - 16f, 16f), "WEIGHT SAVED", GetTextStyle(10, true, TextAnchor.MiddleLeft, ColGreenText));
        GUI.Label(new Rect(statWeight.x + 8f, statWeight.y + 22f, statWeight.width - 16f, 24f), $"-{curInventoryWeightSaved:N1} kg", GetTextStyle(15, true, TextAnchor.MiddleLeft, ColGreenText));

        // 2. Configuration Option: Direct-Pay Toggle
        float toggleY = curY + 58f;
        Rect toggleCard = new Rect(summaryCard.x + 8f, toggleY, summaryCard.width - 16f, 32f);
        DrawBox(toggleCard, new Color(0.10f, 0.13f, 0.18f, 0.9f), ColCardBorder, 1f);
        string toggleStatus = PebbleBank.UseBankForPurchases ? "<color=#60E070>☑ ENABLED</color>" : "<color=#FF6060>☐ DISABLED</color>";
        GUI.Label(new Rect(toggleCard.x + 10f, toggleCard.y + 6f, 540f, 20f), "Direct Bank Purchasing: " + toggleStatus + "  <color=#90A0B0>— Upgrades & shop purchases draw seamlessly from vault</color>", GetTextStyle(11, true, TextAnchor.MiddleLeft, ColWhiteText));

        Rect toggleBtn = new Rect(toggleCard.xMax - 140f, toggleCard.y + 4f, 132f, 24f);
        string toggleBtnLabel = PebbleBank.UseBankForPurchases ? "Disable Direct Pay" : "Enable Direct Pay";
        Color toggleBg = PebbleBank.UseBankForPurchases ? new Color(0.24f, 0.14f, 0.14f, 0.9f) : new Color(0.16f, 0.38f, 0.22f, 0.9f);
        if (CustomButton(toggleBtn, toggleBtnLabel, toggleBg, toggleBg * 1.2f, ColWhiteText, 10, true, PebbleBank.UseBankForPurchases ? ColRedText : ColGreenText))
        {
            // Flips a setting stored on PebbleBank, which other tabs read when deciding whether
            // the vault counts toward purchases and when labelling coin requirements.
            PebbleBank.UseBankForPurchases = !PebbleBank.UseBankForPurchases;
            SetStatus(PebbleBank.UseBankForPurchases ? "Direct bank purchasing enabled." : "Direct bank purchasing disabled.");
        }

        // 3. Split Lists: Deposit & Withdraw
        curY = summaryCard.yMax + 8f;
        // The columns take whatever height remains under the 136-pixel summary card plus its
        // 8-pixel gap.
        float listH = r.height - (curY - r.y);
        float halfW = (r.width - 10f) * 0.5f;

        Rect leftCol = new Rect(r.x, curY, halfW, listH);
        Rect rightCol = new Rect(r.x + halfW + 10f, curY, halfW, listH);

        DrawDepositSubcard(leftCol, player, pocketCoins);
        DrawWithdrawSubcard(rightCol, player, bankBalance);
    }

    /// <summary>
    /// Deposit column: fixed 50, 100 and 500 presets, a deposit-all button and a free amount field,
    /// each enabled only when the pocket holds enough coins; the pocketCoins count passed in is
    /// this frame's.
    /// </summary>
    private void DrawDepositSubcard(Rect r, Player player, int pocketCoins)
    {
        DrawCard(r, "✦ DEPOSIT INTO VAULT ✦", "Save Carry Weight");

        float curY = r.y + 36f;
        float innerW = r.width - 20f;

        // Weight shown at 0.1 kg per coin, the same rate as the vault's weight-saved figure.
        GUI.Label(new Rect(r.x + 10f, curY, innerW, 20f), $"Coins in Pocket: <color=#FFD760>{pocketCoins:N0} Coins</color> ({pocketCoins * 0.1f:N1} kg)", GetTextStyle(12, true, TextAnchor.MiddleLeft, ColWhiteText));
        curY += 26f;

        // Quick Deposit Rows
        float bw = (innerW - 12f) / 3f;
        int[] presets = new int[] { 50, 100, 500 };
        for (int i = 0; i < presets.Length; i++)
        {
            int amt = presets[i];
            Rect btnRect = new Rect(r.x + 10f + (i * (bw + 6f)), curY, bw, 32f);
            bool canAfford = (pocketCoins >= amt);
            Color bg = canAfford ? new Color(0.18f, 0.40f, 0.25f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);
            if (CustomButton(btnRect, $"+{amt}g", bg, bg * 1.2f, canAfford ? ColWhiteText : ColMutedText, 11, true, canAfford ? ColGreenText : ColCardBorder))
            {
                if (canAfford)
                {
                    PebbleBank.Deposit(player, amt);
                    SetStatus($"Deposited {amt:N0} Coins into the Vault.");
                }
            }
        }

        curY += 40f;

        // Deposit All Pocket Coins
        Rect allRect = new Rect(r.x + 10f, curY, innerW, 34f);
        bool hasPocket = pocketCoins > 0;
        Color allBg = hasPocket ? new Color(0.18f, 0.45f, 0.25f, 0.95f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);
        if (CustomButton(allRect, $"💰 DEPOSIT ALL POCKET COINS (+{pocketCoins:N0}g)", allBg, allBg * 1.2f, hasPocket ? ColWhiteText : ColMutedText, 11, true, hasPocket ? ColGreenText : ColCardBorder))
        {
            if (hasPocket)
            {
                // Deposits the whole count read at the start of this draw.
                PebbleBank.Deposit(player, pocketCoins);
                SetStatus($"Deposited all {pocketCoins:N0} Coins into the Vault.");
            }
        }

        curY += 46f;

        // Custom deposit field
        GUI.Label(new Rect(r.x + 10f, curY, 120f, 24f), "Custom Amount:", GetTextStyle(11, true, TextAnchor.MiddleLeft, ColMutedText));
        Rect txtRect = new Rect(r.x + 130f, curY, 90f, 24f);
        m_bankDepositAmountStr = GUI.TextField(txtRect, m_bankDepositAmountStr, GetTextFieldStyle());

        Rect submitRect = new Rect(txtRect.xMax + 8f, curY, innerW - (txtRect.xMax + 8f - (r.x + 10f)), 24f);
        // A failed parse leaves customAmt at 0, which fails the positive check below, so text like
        // "abc" or "-5" disables the button and a click shows the invalid-amount status.
        int.TryParse(m_bankDepositAmountStr, out int customAmt);
        bool canSubmit = customAmt > 0 && pocketCoins >= customAmt;
        Color submitBg = canSubmit ? new Color(0.18f, 0.40f, 0.25f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);

        if (CustomButton(submitRect, "Deposit", submitBg, submitBg * 1.2f, canSubmit ? ColWhiteText : ColMutedText, 11, true, canSubmit ? ColGreenText : ColCardBorder))
        {
            if (canSubmit)
            {
                PebbleBank.Deposit(player, customAmt);
                SetStatus($"Deposited {customAmt:N0} Coins into the Vault.");
            }
            else
            {
                SetStatus("Invalid deposit amount or insufficient coins.");
            }
        }

        curY += 34f;
        // Help text
        GUI.Label(new Rect(r.x + 10f, curY, innerW, 36f), "✦ Coins deposited into Pebble's vault reduce your inventory burden immediately.", GetTextStyle(10, false, TextAnchor.MiddleLeft, ColMutedText));
    }

    /// <summary>
    /// Withdraw column mirroring the deposit column, with each button checked against the vault
    /// balance instead of the pocket.
    /// </summary>
    private void DrawWithdrawSubcard(Rect r, Player player, long bankBalance)
    {
        DrawCard(r, "✦ WITHDRAW FROM VAULT ✦", "Retrieve Coins");

        float curY = r.y + 36f;
        float innerW = r.width - 20f;

        GUI.Label(new Rect(r.x + 10f, curY, innerW, 20f), $"Vault Balance: <color=#FFD760>{bankBalance:N0} Coins</color>", GetTextStyle(12, true, TextAnchor.MiddleLeft, ColWhiteText));
        curY += 26f;

        // Quick Withdraw Rows
        float bw = (innerW - 12f) / 3f;
        int[] presets = new int[] { 50, 100, 500 };
        for (int i = 0; i < presets.Length; i++)
        {
            int amt = presets[i];
            Rect btnRect = new Rect(r.x + 10f + (i * (bw + 6f)), curY, bw, 32f);
            bool canAfford = (bankBalance >= amt);
            Color bg = canAfford ? new Color(0.20f, 0.32f, 0.45f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);
            if (CustomButton(btnRect, $"-{amt}g", bg, bg * 1.2f, canAfford ? ColWhiteText : ColMutedText, 11, true, canAfford ? ColCyanText : ColCardBorder))
            {
                if (canAfford)
                {
                    PebbleBank.Withdraw(player, amt);
                    SetStatus($"Withdrew {amt:N0} Coins from the Vault.");
                }
            }
        }

        curY += 40f;

        // Withdraw 5000 max stack
        int maxStack = (int)Math.Min(bankBalance, 5000);
        Rect allRect = new Rect(r.x + 10f, curY, innerW, 34f);
        bool hasBalance = bankBalance > 0;
        Color allBg = hasBalance ? new Color(0.22f, 0.36f, 0.52f, 0.95f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);
        string allText = bankBalance > 5000 ? "WITHDRAW 5,000 COINS (Max Stack)" : $"WITHDRAW ALL ({bankBalance:N0}g)";

        if (CustomButton(allRect, allText, allBg, allBg * 1.2f, hasBalance ? ColWhiteText : ColMutedText, 11, true, hasBalance ? ColCyanText : ColCardBorder))
        {
            if (hasBalance)
            {
                PebbleBank.Withdraw(player, maxStack);
                SetStatus($"Withdrew {maxStack:N0} Coins from the Vault.");
            }
        }

        curY += 46f;

        // Custom withdraw field
        GUI.Label(new Rect(r.x + 10f, curY, 120f, 24f), "Custom Amount:", GetTextStyle(11, true, TextAnchor.MiddleLeft, ColMutedText));
        Rect txtRect = new Rect(r.x + 130f, curY, 90f, 24f);
        m_bankWithdrawAmountStr = GUI.TextField(txtRect, m_bankWithdrawAmountStr, GetTextFieldStyle());

        Rect submitRect = new Rect(txtRect.xMax + 8f, curY, innerW - (txtRect.xMax + 8f - (r.x + 10f)), 24f);
        // Same parse rule as the deposit field: unparsable or non-positive text disables
        // withdrawal.
        int.TryParse(m_bankWithdrawAmountStr, out int customAmt);
        bool canSubmit = customAmt > 0 && bankBalance >= customAmt;
        Color submitBg = canSubmit ? new Color(0.20f, 0.32f, 0.45f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);

        if (CustomButton(submitRect, "Withdraw", submitBg, submitBg * 1.2f, canSubmit ? ColWhiteText : ColMutedText, 11, true, canSubmit ? ColCyanText : ColCardBorder))
        {
            if (canSubmit)
            {
                PebbleBank.Withdraw(player, customAmt);
                SetStatus($"Withdrew {customAmt:N0} Coins from the Vault.");
            }
            else
            {
                SetStatus("Invalid withdrawal amount or insufficient vault funds.");
            }
        }

        curY += 34f;
        GUI.Label(new Rect(r.x + 10f, curY, innerW, 36f), "✦ Coins are withdrawn directly into your inventory (stack limit 999 per slot).", GetTextStyle(10, false, TextAnchor.MiddleLeft, ColMutedText));
    }

    /// <summary>
    /// Scrollable potion list with the same layout and buy x1 and x5 behaviour as the rare curios
    /// tab, reading PebblePricing potion entries instead.
    /// </summary>
    private void DrawPotionsTab(Rect r, Player player)
    {
        if (!PebbleSettings.PotionsEnabled.Value)
        {
            GUI.Label(r, "Potions are turned off in the Pebble config.");
            return;
        }

        DrawCard(r, "✦ ALCHEMICAL MEADS & DRAUGHTS ✦", "Pebble's Hearth Brews");

        Rect scrollRect = new Rect(r.x + 8f, r.y + 36f, r.width - 16f, r.height - 44f);
        long availableFunds = PebbleBank.GetAvailableFunds(player);

        float entryH = 44f;
        float viewHeight = PebblePricing.Data.Potions.Count * (entryH + 6f);
        Rect viewRect = new Rect(0f, 0f, scrollRect.width - 16f, viewHeight);

        m_potionsScroll = GUI.BeginScrollView(scrollRect, m_potionsScroll, viewRect);
        float curY = 0f;

        for (int i = 0; i < PebblePricing.Data.Potions.Count; i++)
        {
            var entry = PebblePricing.Data.Potions[i];
            Rect eRect = new Rect(0f, curY, viewRect.width, entryH);
            DrawBox(eRect, ColCardBg, ColCardBorder, 1f);

            GUI.Label(new Rect(eRect.x + 10f, eRect.y + 4f, 280f, 18f), entry.Name, GetTextStyle(12, true, TextAnchor.MiddleLeft, ColGoldText));
            GUI.Label(new Rect(eRect.x + 10f, eRect.y + 22f, 320f, 16f), entry.Desc, GetTextStyle(10, false, TextAnchor.MiddleLeft, ColMutedText));
            GUI.Label(new Rect(eRect.xMax - 220f, eRect.y + 12f, 80f, 20f), $"{entry.Price} Coins", GetTextStyle(12, true, TextAnchor.MiddleRight, ColWhiteText));

            bool can1 = availableFunds >= entry.Price;
            bool can5 = availableFunds >= (entry.Price * 5);

            Rect buy1Rect = new Rect(eRect.xMax - 130f, eRect.y + 8f, 56f, 28f);
            Rect buy5Rect = new Rect(eRect.xMax - 66f, eRect.y + 8f, 56f, 28f);

            Color b1Bg = can1 ? new Color(0.18f, 0.40f, 0.25f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);
            Color b5Bg = can5 ? new Color(0.18f, 0.40f, 0.25f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);

            if (CustomButton(buy1Rect, "Buy x1", b1Bg, b1Bg * 1.2f, can1 ? ColWhiteText : ColMutedText, 11, true, can1 ? ColGreenText : ColCardBorder))
            {
                BuyShopItem(player, entry.Prefab, entry.Name, entry.Price, 1);
            }

            if (CustomButton(buy5Rect, "Buy x5", b5Bg, b5Bg * 1.2f, can5 ? ColWhiteText : ColMutedText, 11, true, can5 ? ColGreenText : ColCardBorder))
            {
                BuyShopItem(player, entry.Prefab, entry.Name, entry.Price, 5);
            }

            curY += entryH + 6f;
        }

        GUI.EndScrollView();
    }

    /// <summary>
    /// Scrollable provisions list with a single Purchase button per row; the quantity given depends
    /// on the prefab, while BuyShopItem charges the listed price once for the bundle prefabs.
    /// </summary>
    private void DrawProvisionsTab(Rect r, Player player)
    {
        if (!PebbleSettings.ProvisionsEnabled.Value)
        {
            GUI.Label(r, "Provisions are turned off in the Pebble config.");
            return;
        }

        DrawCard(r, "✦ EXPEDITION PROVISIONS & TACKLE ✦", "Nautical & Survival Supplies");

        Rect scrollRect = new Rect(r.x + 8f, r.y + 36f, r.width - 16f, r.height - 44f);
        long availableFunds = PebbleBank.GetAvailableFunds(player);

        float entryH = 44f;
        float viewHeight = PebblePricing.Data.Provisions.Count * (entryH + 6f);
        Rect viewRect = new Rect(0f, 0f, scrollRect.width - 16f, viewHeight);

        m_provisionsScroll = GUI.BeginScrollView(scrollRect, m_provisionsScroll, viewRect);
        float curY = 0f;

        for (int i = 0; i < PebblePricing.Data.Provisions.Count; i++)
        {
            var entry = PebblePricing.Data.Provisions[i];
            Rect eRect = new Rect(0f, curY, viewRect.width, entryH);
            DrawBox(eRect, ColCardBg, ColCardBorder, 1f);

            GUI.Label(new Rect(eRect.x + 10f, eRect.y + 4f, 280f, 18f), entry.Name, GetTextStyle(12, true, TextAnchor.MiddleLeft, ColGoldText));
            GUI.Label(new Rect(eRect.x + 10f, eRect.y + 22f, 340f, 16f), entry.Desc, GetTextStyle(10, false, TextAnchor.MiddleLeft, ColMutedText));
            GUI.Label(new Rect(eRect.xMax - 200f, eRect.y + 12f, 80f, 20f), $"{entry.Price} Coins", GetTextStyle(12, true, TextAnchor.MiddleRight, ColWhiteText));

            bool canAfford = availableFunds >= entry.Price;
            Rect buyRect = new Rect(eRect.xMax - 100f, eRect.y + 8f, 90f, 28f);

            Color bg = canAfford ? new Color(0.18f, 0.40f, 0.25f, 0.9f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);
            // Bundle quantities for provisions (Fishing bait = 20, core wood/flint = 10, torch = 2, stone = 25)
            int bundleQty = entry.Prefab == "FishingBait" ? 20 :
                            (entry.Prefab == "RoundLog" || entry.Prefab == "Flint") ? 10 :
                            (entry.Prefab == "Stone" ? 25 :
                            (entry.Prefab == "Torch" ? 2 : 1));

            if (CustomButton(buyRect, "Purchase", bg, bg * 1.2f, canAfford ? ColWhiteText : ColMutedText, 11, true, canAfford ? ColGreenText : ColCardBorder))
            {
                BuyShopItem(player, entry.Prefab, entry.Name, entry.Price, bundleQty);
            }

            curY += entryH + 6f;
        }

        GUI.EndScrollView();
    }

    /// <summary>
    /// Plays the companion's broke line when a purchase is refused for cost; does nothing without a
    /// bound companion.
    /// </summary>
    private void TriggerBrokeDialog()
    {
        if (m_activeCompanion != null)
        {
            PebbleDialog.Speak(m_activeCompanion.gameObject, PebbleDialog.Data.Broke);
        }
    }

    private void TriggerPurchaseDialog()
    {
        if (m_activeCompanion != null)
        {
            PebbleDialog.Speak(m_activeCompanion.gameObject, PebbleDialog.Data.Purchase);
        }
    }

    /// <summary>
    /// Common purchase path for shop lists. Attunement prefabs are routed to the sounder handler,
    /// the sounder item itself is refused without the Ominous mod, and otherwise funds are checked,
    /// deducted and the item added, in that order.
    /// </summary>
    private void BuyShopItem(Player player, string prefab, string name, int unitPrice, int amount)
    {
        if (player == null || player.GetInventory() == null)
        {
            return;
        }

        // Prefabs with this prefix are not items to hand over but attunements applied to an
        // existing sounder, so they bypass the normal item delivery.
        if (prefab.StartsWith("OminousUpgrade_"))
        {
            ExecuteSounderAttunementPurchase(player, prefab, name, unitPrice);
            return;
        }

        // Without the Ominous mod there is no sounder to hand over, so nothing is charged.
        if (prefab == "OminousRadar" && !HasOminousInstalled())
        {
            SetStatus("The Ominous Sounder needs the Ominous mod installed.");
            return;
        }

        // Multi-buy handling: if buying a bundle of 5 of a normal item, cost scales. If bundle, cost is already computed.
        int totalCost = unitPrice * (amount > 1 && prefab != "FishingBait" && prefab != "RoundLog" && prefab != "Flint" && prefab != "Stone" && prefab != "Torch" ? amount : 1);

        long availableFunds = PebbleBank.GetAvailableFunds(player);
        if (availableFunds < totalCost)
        {
            SetStatus($"Not enough funds! Need {totalCost:N0} Coins (Available: {availableFunds:N0}).");
            TriggerBrokeDialog();
            return;
        }

        // The failure branch handles DeductFunds returning false even after the availability check
        // passed, and stops before the item is added.
        if (!PebbleBank.DeductFunds(player, totalCost))
        {
            SetStatus("Transaction failed: could not deduct funds.");
            TriggerBrokeDialog();
            return;
        }

        // Runs only after a successful deduction; if the inventory is full AddItemToInventory
        // drops the items at the player's feet instead.
        AddItemToInventory(player, prefab, amount);
        SetStatus($"Purchased {amount}x {name} for {totalCost:N0} Coins!");
        m_hasPurchased = true;
        TriggerPurchaseDialog();
    }

    /// <summary>
    /// Applies a biome attunement to the first sounder found: the prefab name's suffix picks tier
    /// and key, an already-attuned sounder is left alone and not charged, and on payment the biome
    /// key is written to the item's custom data and its quality raised to the tier if lower.
    /// </summary>
    private void ExecuteSounderAttunementPurchase(Player player, string prefab, string name, int price)
    {
        if (player == null || player.GetInventory() == null)
        {
            return;
        }

        ItemDrop.ItemData sounder = FindOminousSounder(player.GetInventory());
        if (sounder == null)
        {
            SetStatus("You need an Ominous Sounder in your pack or equipped to install this tuning!");
            return;
        }

        long availableFunds = PebbleBank.GetAvailableFunds(player);
        if (availableFunds < price)
        {
            SetStatus($"Not enough funds! Need {price:N0} Coins (Available: {availableFunds:N0}).");
            TriggerBrokeDialog();
            return;
        }

        // Defaults to the Swamp tier when no known suffix matches, so any other OminousUpgrade_
        // prefab is treated as the Swamp and Ocean attunement.
        int targetTier = 2;
        string biomeLabel = "Swamp & Ocean";
        string biomeKey = "Swamp";
        if (prefab.EndsWith("Mountain"))
        {
            targetTier = 3;
            biomeLabel = "Mountains";
            biomeKey = "Mountain";
        }
        else if (prefab.EndsWith("Plains"))
        {
            targetTier = 4;
            biomeLabel = "Plains";
            biomeKey = "Plains";
        }
        else if (prefab.EndsWith("Mistlands"))
        {
            targetTier = 5;
            biomeLabel = "Mistlands";
            biomeKey = "Mistlands";
        }
        else if (prefab.EndsWith("Ashlands"))
        {
            targetTier = 6;
            biomeLabel = "Ashlands & Deep North";
            biomeKey = "Ashlands";
        }

        // Checked before charging, so buying an attunement the sounder already has costs nothing.
        if (IsSounderAttuned(sounder, biomeKey, targetTier))
        {
            SetStatus("Your Ominous Sounder is already attuned to " + biomeLabel + "!");
            return;
        }

        if (!PebbleBank.DeductFunds(player, price))
        {
            SetStatus("Transaction failed: could not deduct funds.");
            TriggerBrokeDialog();
            return;
        }

        if (sounder.m_customData == null)
        {
            sounder.m_customData = new System.Collections.Generic.Dictionary<string, string>();
        }
        // The stored value is the string "true"; IsSounderAttuned only checks that the key exists,
        // not its value.
        sounder.m_customData["Ominous_" + biomeKey] = "true";

        // Quality only ever rises here. Example: a tier-4 sounder bought Swamp tuning (tier 2)
        // keeps quality 4 and gains the Swamp key.
        if (targetTier > sounder.m_quality)
        {
            sounder.m_quality = targetTier;
        }

        player.Message(MessageHud.MessageType.Center, "<color=orange>✦ Pebble attuned your Ominous Sounder to " + biomeLabel + "! ✦</color>");
        SetStatus($"Sounder attuned to {biomeLabel} (Tier {sounder.m_quality})!");
        m_hasPurchased = true;
        TriggerPurchaseDialog();
    }

    /// <summary>
    /// Treats the Ominous mod as installed when its item prefab is registered in either ObjectDB or
    /// ZNetScene; either registry may be absent, which counts as not found.
    /// </summary>
    public static bool HasOminousInstalled()
    {
        return (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("OminousRadar") != null) ||
               (ZNetScene.instance != null && ZNetScene.instance.GetPrefab("OminousRadar") != null);
    }

    /// <summary>
    /// Finds a sounder by drop prefab name or by either of two shared names, all compared ignoring
    /// case; the first matching item in inventory order is returned.
    /// </summary>
    private static ItemDrop.ItemData FindOminousSounder(Inventory inv)
    {
        if (inv == null)
        {
            return null;
        }
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (item.m_dropPrefab != null && string.Equals(item.m_dropPrefab.name, "OminousRadar", System.StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
            if (string.Equals(item.m_shared.m_name, "$item_ominous_radar", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.m_shared.m_name, "Ominous Sounder", System.StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// A biome counts as attuned when the sounder's quality has reached that biome's tier or the
    /// biome key exists in custom data. Example: a quality-4 sounder counts as attuned to Swamp
    /// (2), Mountain (3) and Plains (4) without any stored keys.
    /// </summary>
    private static bool IsSounderAttuned(ItemDrop.ItemData sounder, string biomeKey, int tier)
    {
        if (sounder == null)
        {
            return false;
        }
        if (sounder.m_quality >= tier)
        {
            return true;
        }
        if (sounder.m_customData != null && sounder.m_customData.ContainsKey("Ominous_" + biomeKey))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Two-column sounder view: status or forge offer on the left, biome tuning on the right; like
    /// the pack tab it needs a non-null inventory.
    /// </summary>
    private void DrawSounderTab(Rect r, Player player)
    {
        if (player == null || player.GetInventory() == null)
        {
            return;
        }

        float halfW = (r.width - 12f) * 0.5f;
        Rect leftRect = new Rect(r.x, r.y, halfW, r.height);
        Rect rightRect = new Rect(r.x + halfW + 12f, r.y, halfW, r.height);

        // Left: Status
        DrawCard(leftRect, "✦ OMINOUS SOUNDER STATUS ✦", "Predator Radar");
        DrawSounderStatusSubcard(new Rect(leftRect.x + 8f, leftRect.y + 34f, leftRect.width - 16f, leftRect.height - 42f), player);

        // Right: Attunement
        DrawCard(rightRect, "✦ ARTIFICER BIOME ATTUNEMENT ✦", "Harmonic Frequencies");
        DrawSounderAttunementSubcard(new Rect(rightRect.x + 8f, rightRect.y + 34f, rightRect.width - 16f, rightRect.height - 42f), player);
    }

    /// <summary>
    /// Without a sounder, offers to forge one from a fixed material and coin list; with one, shows
    /// its tier, display ranges and which biome sensors count as active.
    /// </summary>
    private void DrawSounderStatusSubcard(Rect r, Player player)
    {
        Inventory inv = player.GetInventory();
        ItemDrop.ItemData sounder = FindOminousSounder(inv);

        float curY = r.y + 6f;

        if (sounder == null)
        {
            GUI.Label(new Rect(r.x, curY, r.width, 20f), "Status: <color=#FF8040>Not Owned</color>", GetTextStyle(13, true, TextAnchor.MiddleLeft, ColWhiteText));
            curY += 24f;
            GUI.Label(new Rect(r.x, curY, r.width, 48f), "The Ominous Sounder is an ancient runic beacon that floats beside you, projecting personal illumination and sounding musical cues when dangerous predators close in.", GetTextStyle(11, false, TextAnchor.MiddleLeft, ColMutedText));
            curY += 54f;

            GUI.Label(new Rect(r.x, curY, r.width, 18f), "Artificer Forging Requirements:", GetTextStyle(11, true, TextAnchor.MiddleLeft, ColMutedText));
            curY += 22f;

            // Requirements are fixed here rather than read from PebblePricing; the coin entry uses
            // the "Coins" prefab name, so it is paid through DeductFunds only if that matches
            // PebbleBank.CoinItemName.
            List<MatReq> reqs = new List<MatReq>
            {
                new MatReq("Wood", "Wood", 10),
                new MatReq("Copper", "Copper Bar", 2),
                new MatReq("Resin", "Resin", 5),
                new MatReq("LeatherScraps", "Leather Scraps", 2),
                new MatReq("Coins", "Artificer Fee (Coins)", 450)
            };

            bool canAfford = true;
            foreach (MatReq req in reqs)
            {
                int count = req.Prefab == PebbleBank.CoinItemName ? (int)Math.Min(int.MaxValue, PebbleBank.GetAvailableFunds(player)) : inv.CountItems(PebbleBank.GetSharedName(req.Prefab));
                bool hasEnough = count >= req.Amount;
                if (!hasEnough)
                {
                    canAfford = false;
                }

                Color c = hasEnough ? ColGreenText : ColRedText;
                string str = req.Prefab == PebbleBank.CoinItemName && PebbleBank.UseBankForPurchases && PebbleBank.Balance > 0 
                    ? $"{(hasEnough ? "✓" : "✗")} {req.Name}: {count:N0} / {req.Amount:N0} (Pocket + Vault)" 
                    : $"{(hasEnough ? "✓" : "✗")} {req.Name}: {count:N0} / {req.Amount:N0}";

                Rect matRect = new Rect(r.x, curY, r.width, 24f);
                DrawBox(matRect, new Color(0.06f, 0.08f, 0.12f, 0.8f), new Color(0.18f, 0.22f, 0.30f, 0.6f), 1f);
                GUI.Label(new Rect(r.x + 8f, curY + 2f, r.width - 16f, 20f), str, GetTextStyle(11, true, TextAnchor.MiddleLeft, c));
                curY += 28f;
            }

            curY += 12f;
            Rect forgeRect = new Rect(r.x + 20f, r.yMax - 46f, r.width - 40f, 38f);
            Color forgeBg = canAfford ? new Color(0.18f, 0.45f, 0.25f, 0.95f) : new Color(0.15f, 0.18f, 0.22f, 0.8f);
            Color forgeHover = forgeBg * 1.2f;
            Color forgeBorder = canAfford ? ColGreenText : ColCardBorder;

            if (CustomButton(forgeRect, "FORGE OMINOUS SOUNDER", forgeBg, forgeHover, canAfford ? ColWhiteText : ColMutedText, 12, true, forgeBorder))
            {
                if (canAfford)
                {
                    foreach (MatReq req in reqs)
                    {
                        if (req.Prefab == PebbleBank.CoinItemName)
                        {
                            PebbleBank.DeductFunds(player, req.Amount);
                        }
                        else
                        {
                            inv.RemoveItem(PebbleBank.GetSharedName(req.Prefab), req.Amount);
                        }
                    }

                    // Forged at quality 1 through AddItemToInventory; this path does not set
                    // m_hasPurchased or play a companion line.
                    AddItemToInventory(player, "OminousRadar", 1, 1);
                    player.Message(MessageHud.MessageType.Center, "<color=orange>✦ Pebble forged your Ominous Sounder! ✦</color>");
                    SetStatus("Ominous Sounder forged!");
                }
                else
                {
                    SetStatus("Missing materials or funds to forge sounder.");
                }
            }
        }
        else
        {
            // Quality is clamped to 1 through 6 for display only; attunement checks below still
            // use the raw quality.
            int currentTier = Mathf.Clamp(sounder.m_quality, 1, 6);
            bool equipped = sounder.m_equipped;
            // Display-only formulas. Example: tier 3 shows 50 + 2 * 5 = 60 m sensor range and 14 +
            // 2 * 2 = 18 m beacon light.
            float sensorRange = 50f + ((currentTier - 1) * 5f);
            float beaconRange = 14f + ((currentTier - 1) * 2f);

            string eqStatus = equipped ? "<color=#60E070>Equipped (Active Beacon)</color>" : "<color=#40C8FF>In Backpack</color>";
            GUI.Label(new Rect(r.x, curY, r.width, 20f), $"Sounder Status: {eqStatus} • <color=#FFD760>Tier {currentTier} / 6</color>", GetTextStyle(12, true, TextAnchor.MiddleLeft, ColWhiteText));
            curY += 24f;
            GUI.Label(new Rect(r.x, curY, r.width, 18f), $"Sensor Range: <color=#40C8FF>{sensorRange:N0}m</color>  |  Beacon Light: <color=#FFD760>{beaconRange:N0}m</color>", GetTextStyle(11, false, TextAnchor.MiddleLeft, ColWhiteText));
            curY += 26f;

            GUI.Label(new Rect(r.x, curY, r.width, 18f), "Active Biome Threat Sensors:", GetTextStyle(11, true, TextAnchor.MiddleLeft, ColGoldText));
            curY += 22f;

            (string name, string threats, string key, int tierReq)[] tiers = new (string name, string threats, string key, int tierReq)[]
            {
                ("Meadows & Black Forest", "Trolls, Skeletons, Greydwarf Shamans", "BlackForest", 1),
                ("Swamp & Ocean", "Abominations, Wraiths, Serpents, Draugr", "Swamp", 2),
                ("Mountains", "Wolves, Drakes, Fenrings, Stone Golems", "Mountain", 3),
                ("Plains", "Lox, Deathsquitos, Fuling Berserkers", "Plains", 4),
                ("Mistlands", "Gjall, Seekers, Seeker Soldiers, Ticks", "Mistlands", 5),
                ("Ashlands & Deep North", "Morgens, Fallen Valkyries, Asksvin, Bonemaws", "Ashlands", 6)
            };

            // Each row is active when IsSounderAttuned passes for its key and tier; the tier-1 row
            // is always active, since a sounder's clamped quality is at least 1 and
            // IsSounderAttuned compares the raw quality only.
            foreach ((string name, string threats, string key, int tierReq) in tiers)
            {
                bool isActive = IsSounderAttuned(sounder, key, tierReq);
                Color bg = isActive ? new Color(0.08f, 0.16f, 0.12f, 0.8f) : new Color(0.06f, 0.08f, 0.10f, 0.6f);
                Color border = isActive ? new Color(0.20f, 0.45f, 0.28f, 0.6f) : new Color(0.18f, 0.20f, 0.25f, 0.4f);

                Rect tRect = new Rect(r.x, curY, r.width, 32f);
                DrawBox(tRect, bg, border, 1f);

                string statusTag = isActive ? "<color=#60E070>✓ ACTIVE</color>" : "<color=#808080>✗ LOCKED</color>";
                GUI.Label(new Rect(r.x + 8f, curY + 2f, r.width - 90f, 16f), $"Tier {tierReq}: {name}", GetTextStyle(11, true, TextAnchor.MiddleLeft, isActive ? ColWhiteText : ColMutedText));
                GUI.Label(new Rect(r.x + 8f, curY + 16f, r.width - 90f, 14f), threats, GetTextStyle(9, false, TextAnchor.MiddleLeft, ColMutedText));
                GUI.Label(new Rect(r.xMax - 85f, curY + 8f, 75f, 16f), statusTag, GetTextStyle(10, true, TextAnchor.MiddleRight, ColWhiteText));

                curY += 36f;
            }
        }
    }

    /// <summary>
    /// Lists the five biome tunings as scrollable rows; each unattuned row shows its coin and
    /// material cost and a Tune Sensor button that deducts both, stores the biome key and raises
    /// quality as the Rare Curios attunement path does.
    /// </summary>
    private void DrawSounderAttunementSubcard(Rect r, Player player)
    {
        Inventory inv = player.GetInventory();
        ItemDrop.ItemData sounder = FindOminousSounder(inv);

        if (sounder == null)
        {
            float topY = r.y + 20f;
            GUI.Label(new Rect(r.x, topY, r.width, 40f), "✦ Sounder Not Detected ✦\nForge or equip an Ominous Sounder to access Pebble's harmonic tuning workshop.", GetTextStyle(12, false, TextAnchor.MiddleCenter, ColMutedText));
            return;
        }

        int currentTier = Mathf.Clamp(sounder.m_quality, 1, 6);
        // Once m_quality is 6 or more, every IsSounderAttuned call here is true through its
        // quality check, so the masterwork message shows for any such sounder.
        if (currentTier >= 6 && IsSounderAttuned(sounder, "Swamp", 2) && IsSounderAttuned(sounder, "Mountain", 3) && IsSounderAttuned(sounder, "Plains", 4) && IsSounderAttuned(sounder, "Mistlands", 5) && IsSounderAttuned(sounder, "Ashlands", 6))
        {
            float topY = r.y + 60f;
            GUI.Label(new Rect(r.x, topY, r.width, 50f), "✦ Masterwork Sounder (Tier 6) ✦\nYour Ominous Sounder is fully attuned to all realms of Valheim.\nEvery predator frequency resonates with supreme clarity.", GetTextStyle(12, true, TextAnchor.MiddleCenter, ColGreenText));
            return;
        }

        (int tier, string name, string key, int price, string matName, string matPrefab, int matAmount, string details)[] tuningOptions = new (int tier, string name, string key, int price, string matName, string matPrefab, int matAmount, string details)[]
        {
            (2, "Swamp & Ocean", "Swamp", 350, "Roots", "Root", 2, "Unlocks Abomination, Wraith, and Serpent radar alerts."),
            (3, "Mountain", "Mountain", 500, "Freeze Glands", "FreezeGland", 2, "Unlocks Wolf, Drake, Fenring, and Stone Golem alerts."),
            (4, "Plains", "Plains", 650, "Needles", "Needle", 2, "Unlocks Lox, Deathsquito, and Fuling Berserker alerts."),
            (5, "Mistlands", "Mistlands", 850, "Refined Eitr", "Eitr", 2, "Unlocks Gjall, Seeker, and Soldier alerts."),
            (6, "Ashlands", "Ashlands", 1100, "Flametal", "FlametalNew", 2, "Unlocks Morgen, Valkyrie, Asksvin, and Bonemaw alerts.")
        };

        // The coin prices below match the OminousUpgrade_ entries in the Rare Curios pricing.
        // That path charges coins only, while this one also takes the listed material.
        float entryH = 58f;
        // Five rows of 58 pixels plus 6-pixel gaps give a 320-pixel scroll view.
        float viewHeight = tuningOptions.Length * (entryH + 6f);
        Rect viewRect = new Rect(0f, 0f, r.width - 16f, viewHeight);

        m_sounderScroll = GUI.BeginScrollView(r, m_sounderScroll, viewRect);
        float curY = 0f;
        // Funds are read once before the loop, so every row's affordability uses the same figure
        // within a frame.
        long funds = PebbleBank.GetAvailableFunds(player);

        for (int i = 0; i < tuningOptions.Length; i++)
        {
            (int tier, string name, string key, int price, string matName, string matPrefab, int matAmount, string details) opt = tuningOptions[i];

            bool isAttuned = IsSounderAttuned(sounder, opt.key, opt.tier);
            Rect rowRect = new Rect(0f, curY, viewRect.width, entryH);
            Color rowBg = isAttuned ? new Color(0.08f, 0.14f, 0.10f, 0.7f) : ColCardBg;
            DrawBox(rowRect, rowBg, ColCardBorder, 1f);

            GUI.Label(new Rect(rowRect.x + 10f, rowRect.y + 4f, 260f, 18f), $"Tier {opt.tier}: {opt.name} Tuning", GetTextStyle(11, true, TextAnchor.MiddleLeft, isAttuned ? ColGreenText : ColGoldText));
            GUI.Label(new Rect(rowRect.x + 10f, rowRect.y + 22f, 280f, 16f), opt.details, GetTextStyle(9, false, TextAnchor.MiddleLeft, ColMutedText));

            if (isAttuned)
            {
                GUI.Label(new Rect(rowRect.xMax - 110f, rowRect.y + 18f, 100f, 22f), "✓ ATTUNED", GetTextStyle(11, true, TextAnchor.MiddleCenter, ColGreenText));
            }
            else
            {
                bool hasCoins = funds >= opt.price;
                // An empty material prefab is treated as 999 on hand, so a row with no material
                // needs only coins.
                bool hasMats = (string.IsNullOrEmpty(opt.matPrefab) ? 999 : inv.CountItems(PebbleBank.GetSharedName(opt.matPrefab))) >= opt.matAmount;
                bool canAfford = hasCoins && hasMats;

                string reqStr = string.Format("{0:N0}g", opt.price);
                if (opt.matAmount > 0)
                {
                    reqStr += string.Format(" + {0} {1}", opt.matAmount, opt.matName);
                }

                GUI.Label(new Rect(rowRect.x + 10f, rowRect.y + 38f, 260f, 16f), "Cost: " + reqStr, GetTextStyle(9, true, TextAnchor.MiddleLeft, canAfford ? ColWhiteText : ColRedText));

                Rect tuneRect = new Rect(rowRect.xMax - 115f, rowRect.y + 12f, 105f, 32f);
                Color btnBg = canAfford ? new Color(0.18f, 0.42f, 0.25f, 0.95f) : new Color(0.14f, 0.16f, 0.20f, 0.7f);

                if (CustomButton(tuneRect, "Tune Sensor", btnBg, btnBg * 1.2f, canAfford ? ColWhiteText : ColMutedText, 11, true, canAfford ? ColGreenText : ColCardBorder))
                {
                    if (canAfford)
                    {
                        // Coins are deducted first and the material second; neither call's result
                        // is checked, relying on the affordability test made during this frame's
                        // draw.
                        PebbleBank.DeductFunds(player, opt.price);
                        if (opt.matAmount > 0 && !string.IsNullOrEmpty(opt.matPrefab))
                        {
                            inv.RemoveItem(PebbleBank.GetSharedName(opt.matPrefab), opt.matAmount);
                        }

                        if (sounder.m_customData == null)
                        {
                            sounder.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                        }
                        sounder.m_customData["Ominous_" + opt.key] = "true";
                        // Like the curio path, quality only rises, so tuning a lower biome on a
                        // higher-tier sounder stores the key but leaves quality unchanged.
                        if (opt.tier > sounder.m_quality)
                        {
                            sounder.m_quality = opt.tier;
                        }

                        player.Message(MessageHud.MessageType.Center, "<color=orange>✦ Pebble attuned your Ominous Sounder to " + opt.name + "! ✦</color>");
                        SetStatus($"Attuned Ominous Sounder to {opt.name} (Tier {sounder.m_quality})!");
                    }
                    else
                    {
                        SetStatus("Insufficient coins or " + opt.matName + " for " + opt.name + " tuning.");
                    }
                }
            }

            curY += entryH + 6f;
        }

        GUI.EndScrollView();
    }

    /// <summary>
    /// Public entry for the bounties tab. A null BountiesEnabled setting is treated as enabled;
    /// only an explicit false shows the disabled message.
    /// </summary>
    public void DrawBounties(Rect body)
    {
        if (PebbleSettings.BountiesEnabled != null && !PebbleSettings.BountiesEnabled.Value)
        {
            GUI.Label(body, "Bounties are turned off in the Pebble config.");
            return;
        }
        DrawBountiesTab(body, Player.m_localPlayer);
    }

    private void DrawBountiesTab(Rect r, Player player) { QuestBoard.Draw(r, player); }

    /// <summary>
    /// Replaces the status text and restarts the timer at 5 seconds, which also blocks E from
    /// closing the window for about 1.5 seconds.
    /// </summary>
    private void SetStatus(string message)
    {
        m_statusMessage = message;
        m_statusTimer = 5f;
    }

    /// <summary>
    /// Adds items to a player's inventory by prefab name, looking the prefab up in ZNetScene, then
    /// Jotunn's PrefabManager, then ObjectDB. When a prefab is found and the inventory is full, the
    /// items are dropped half a unit above the player's position. Returns false only for a null
    /// player or inventory; in every other case it returns true, including after a drop or the
    /// name-based fallback.
    /// </summary>
    internal static bool AddItemToInventory(Player player, string prefabName, int amount, int quality = 1)
    {
        if (player == null)
        {
            return false;
        }

        Inventory inv = player.GetInventory();
        if (inv == null)
        {
            return false;
        }

        // Attempt fast prefab getter
        GameObject prefab = null;
        if (ZNetScene.instance != null)
        {
            prefab = ZNetScene.instance.GetPrefab(prefabName);
        }
        // Each later source is only consulted when the earlier ones gave nothing, and each is
        // skipped when its singleton is null.
        if (prefab == null && Jotunn.Managers.PrefabManager.Instance != null)
        {
            prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
        }
        if (prefab == null && ObjectDB.instance != null)
        {
            prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        }

        if (prefab != null)
        {
            if (!inv.AddItem(prefab, amount))
            {
                // Inventory full, drop at player feet
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    // Drops the requested amount using the prefab's item data, so the dropped
                    // items keep the prefab's default quality.
                    ItemDrop.DropItem(drop.m_itemData, amount, player.transform.position + (Vector3.up * 0.5f), Quaternion.identity);
                    player.Message(MessageHud.MessageType.Center, "Inventory full - items dropped at your feet!");
                }
            }
            else if (quality > 1)
            {
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    // Quality is applied to the item inv.GetItem returns for that shared name,
                    // which is not necessarily the one just added when the player already holds a
                    // matching item.
                    ItemDrop.ItemData item = inv.GetItem(drop.m_itemData.m_shared.m_name);
                    if (item != null)
                    {
                        item.m_quality = quality;
                    }
                }
            }
            return true;
        }

        // Final fallback string spawner
        inv.AddItem(prefabName, amount, quality, 0, player.GetPlayerID(), player.GetPlayerName(), false, false);
        return true;
    }

    /// <summary>
    /// Fills a rectangle by tinting the white texture; GUI.color is reset to white afterwards so
    /// later drawing is not tinted.
    /// </summary>
    private void DrawRect(Rect r, Color c)
    {
        GUI.color = c;
        GUI.DrawTexture(r, m_whiteTex);
        GUI.color = Color.white;
    }

    /// <summary>
    /// Draws four strips; the left and right strips are shortened by the thickness at both ends so
    /// they do not overlap the top and bottom strips at the corners, which would double the alpha
    /// there.
    /// </summary>
    private void DrawBorder(Rect r, Color c, float thickness = 1f)
    {
        GUI.color = c;
        GUI.DrawTexture(new Rect(r.x, r.y, r.width, thickness), m_whiteTex); // Top
        GUI.DrawTexture(new Rect(r.x, r.yMax - thickness, r.width, thickness), m_whiteTex); // Bottom
        GUI.DrawTexture(new Rect(r.x, r.y + thickness, thickness, r.height - (thickness * 2f)), m_whiteTex); // Left
        GUI.DrawTexture(new Rect(r.xMax - thickness, r.y + thickness, thickness, r.height - (thickness * 2f)), m_whiteTex); // Right
        GUI.color = Color.white;
    }

    /// <summary>
    /// Background first, then border on top; the border is skipped for zero thickness or a nearly
    /// transparent colour.
    /// </summary>
    private void DrawBox(Rect r, Color bg, Color border, float thickness = 1f)
    {
        DrawRect(r, bg);
        if (thickness > 0f && border.a > 0.01f)
        {
            DrawBorder(r, border, thickness);
        }
    }

    /// <summary>
    /// Card frame with a 28-pixel header strip holding a gold title and an optional right-aligned
    /// badge; callers place content from about 34 pixels below the card top.
    /// </summary>
    private void DrawCard(Rect r, string title, string badge = null)
    {
        DrawBox(r, ColCardBg, ColCardBorder, 1f);
        Rect headerRect = new Rect(r.x, r.y, r.width, 28f);
        DrawBox(headerRect, ColCardHeaderBg, ColCardBorder, 1f);

        GUI.Label(new Rect(headerRect.x + 10f, headerRect.y + 4f, headerRect.width - 20f, 20f), title, GetTextStyle(12, true, TextAnchor.MiddleLeft, ColGoldText));
        if (!string.IsNullOrEmpty(badge))
        {
            GUI.Label(new Rect(headerRect.xMax - 160f, headerRect.y + 4f, 150f, 20f), badge, GetTextStyle(11, true, TextAnchor.MiddleRight, ColCyanText));
        }
    }

    /// <summary>
    /// Draws its own background, border and label, then places an invisible GUI.Button over the
    /// same rectangle to detect clicks, so the look is fully custom while click handling stays with
    /// IMGUI. Hover is judged from the current mouse position, and a null border falls back to a
    /// blue hover or grey idle colour.
    /// </summary>
    private bool CustomButton(Rect r, string text, Color bg, Color hoverBg, Color textColor, int fontSize = 12, bool bold = true, Color? border = null)
    {
        bool isHover = r.Contains(Event.current.mousePosition);
        Color finalBg = isHover ? hoverBg : bg;
        Color finalBorder = border ?? (isHover ? new Color(0.4f, 0.75f, 1f, 0.9f) : new Color(0.24f, 0.30f, 0.40f, 0.85f));

        DrawBox(r, finalBg, finalBorder, 1f);
        GUI.Label(r, text, GetTextStyle(fontSize, bold, TextAnchor.MiddleCenter, textColor));

        // GUIStyle.none gives the real button no visuals, so only the drawing above is seen.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    /// <summary>
    /// Returns a cached label style for the given size, weight, anchor and colour. Colours are
    /// rounded to two decimals in the key, so colours that differ by less than that share one style
    /// with the first colour seen.
    /// </summary>
    private static GUIStyle GetTextStyle(int fontSize, bool bold, TextAnchor anchor, Color color)
    {
        string key = string.Format("{0}_{1}_{2}_{3:F2}_{4:F2}_{5:F2}_{6:F2}", fontSize, bold ? 1 : 0, (int)anchor, color.r, color.g, color.b, color.a);

        if (!s_styleCache.TryGetValue(key, out GUIStyle style))
        {
            // Copies the default label skin so word wrap and rich text come from it, then
            // overrides size, weight, alignment and clipping.
            style = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                alignment = anchor,
                clipping = TextClipping.Clip
            };
            style.normal.textColor = color;
            // Hover and active states get the same colour so labels drawn under buttons do not
            // change colour on mouse-over.
            style.hover.textColor = color;
            style.active.textColor = color;
            s_styleCache[key] = style;
        }
        return style;
    }

    /// <summary>
    /// One shared text field style, built on first use from the skin's text field with 11-point,
    /// left-middle text.
    /// </summary>
    private static GUIStyle GetTextFieldStyle()
    {
        if (s_textFieldStyle == null)
        {
            s_textFieldStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleLeft
            };
            s_textFieldStyle.normal.textColor = ColWhiteText;
        }
        return s_textFieldStyle;
    }
}
