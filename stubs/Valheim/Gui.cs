// Stand-in for Valheim's UI (MessageHud, Chat, Terminal, Console, Minimap, Hud, Menu, InventoryGui): nothing is drawn; what is shown, said, pinned or typed is kept, logged and run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    public enum MessageType { TopLeft = 1, Center = 2 }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        m_messages.Add(text);
        if (m_messages.Count > 100) m_messages.RemoveAt(0);
        // A new centre message replaces the one shown; each message fades out over 4 s.
        m_shown.RemoveAll(m => m.type == MessageType.Center && type == MessageType.Center || Time.unscaledTime - m.time >= 4f);
        m_shown.Add((type, text, Time.unscaledTime));
        Debug.Log("MessageHud: [" + type + "] " + text);
    }

    // Stand-in API: the centre and corner messages still shown.
    private readonly List<(MessageType type, string text, float time)> m_shown = new List<(MessageType, string, float)>();
    public List<string> StandInShown() => m_shown.FindAll(m => Time.unscaledTime - m.time < 4f).ConvertAll(m => "[" + m.type + "] " + m.text);

    // The unlock banner (new item, material, trophy) is its own queue, apart from ShowMessage.
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        // This stub only writes the banner to the log and keeps nothing. The game queues unlock
        // messages and shows them one after another.
        Debug.Log("MessageHud: [Unlock] " + Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(description));
    }
}

public partial class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    protected static bool m_cheat;
    public readonly List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    static Terminal()
    {
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (var kv in commands)
                if (!kv.Value.IsSecret && (!kv.Value.IsCheat || m_cheat)) args.Context.AddString(kv.Key + " - " + kv.Value.Description);
        });
    }

    public bool IsCheatsEnabled() => m_cheat;

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        Debug.Log(GetType().Name + ": " + text);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        AddString("> " + text.Trim());
        string[] words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (!commands.TryGetValue(words[0], out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + words[0]);
            return;
        }
        if (!skipAllowedCheck && command.IsCheat && !m_cheat)
        {
            if (!silentFail) AddString("Command requires devcommands: " + words[0]);
            return;
        }
        command.RunAction(new ConsoleEventArgs(text.Trim(), this));
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        private readonly ConsoleEvent action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool onlyInGame = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            try { action?.Invoke(args); }
            catch (Exception e) { args.Context.AddString("Command " + Command + " failed: " + e.Message); Debug.LogError(e); }
        }
    }

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    private bool m_visible;

    // A new game starts with dev commands off.
    private void Awake()
    {
        instance = this;
        m_cheat = false;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void SetVisible(bool visible) => m_visible = visible;
}

public partial class Chat : Terminal
{
    public static Chat instance;
    private bool m_focused;
    private readonly List<string> m_npcTexts = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        // This stub only adds the line to this chat's own buffer. The game also sends the message
        // to the other players.
        AddString("[" + type + "] " + (player != null ? player.GetPlayerName() : "") + ": " + text);
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // The talker, offset, cull distance, lifetime and size arguments are ignored here, and the
        // lines are kept without limit. The game draws a floating text bubble over the talker that
        // fades after its lifetime.
        string line = topic + ": " + text;
        m_npcTexts.Add(line);
        Debug.Log("Chat: npc " + line);
    }
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public string m_author = "";
        public bool m_checked;
    }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        Debug.Log("Minimap: pin " + type + " '" + name + "' at " + pos);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin != null && m_pins.Remove(pin)) Debug.Log("Minimap: removed pin '" + pin.m_name + "'");
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    private bool m_userHidden;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Nothing in this stub sets m_userHidden, so this always gives false. In the game, it turns
    /// true when the player hides the HUD.
    /// </summary>
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Nothing in this stub sets m_visible, so this always gives false. In the game, it is true
    /// while the pause menu is open.
    /// </summary>
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public List<Recipe> m_availableRecipes = new List<Recipe>();
    private Recipe m_selectedRecipe;
    private Recipe m_craftRecipe;
    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(object container, int activeGroup = 1)
    {
        // The container and activeGroup arguments are ignored here. The game opens the given
        // container beside the player's inventory.
        m_visible = true;
        UpdateCraftingPanel();
        CraftingStation station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        Debug.Log("InventoryGui: open" + (station ? " at " + Localization.instance.Localize(station.m_name) : "") + ", recipes: "
            + string.Join(", ", m_availableRecipes.ConvertAll(r => r.m_item.name)));
    }

    public void Hide() => m_visible = false;

    // The recipes the local player may craft now, as the crafting panel lists them.
    public void UpdateCraftingPanel()
    {
        m_availableRecipes = new List<Recipe>();
        Player player = Player.m_localPlayer;
        if (player != null) player.GetAvailableRecipes(ref m_availableRecipes);
    }

    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
    }

    public void OnCraftPressed()
    {
        if (m_selectedRecipe == null || Player.m_localPlayer == null) return;
        m_craftRecipe = m_selectedRecipe;
        DoCrafting(Player.m_localPlayer);
        m_craftRecipe = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null) return;
        if (!player.HaveRequirements(m_craftRecipe, false, 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        Inventory inventory = player.GetInventory();
        GameObject prefab = m_craftRecipe.m_item.gameObject;
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = m_craftRecipe.m_amount;
        // This stub always makes a new item at quality 1, with no upgrade of an existing item and
        // no check of the crafting station's level, which the game's crafting takes into account.
        item.m_quality = 1;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        if (!inventory.CanAddItem(item) || !inventory.AddItem(item))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, 1, -1, 1);
        Debug.Log("InventoryGui: crafted " + prefab.name + " x" + m_craftRecipe.m_amount);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + item.m_shared.m_name, m_craftRecipe.m_amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (player != null && item != null) player.UseItem(player.GetInventory(), item, true);
    }
}
