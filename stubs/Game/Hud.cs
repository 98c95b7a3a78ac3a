// Stand-in for the game's own assembly: chat bubbles, HUD messages, audio mixing, game windows and interaction interfaces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Chat : MonoBehaviour
{
    public class NpcText
    {
        public GameObject m_talker;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public string m_topic;
        public string m_text;
        public bool m_large;
        public float m_time;
    }

    public static Chat instance;
    private readonly Dictionary<GameObject, NpcText> m_npcTexts = new Dictionary<GameObject, NpcText>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Shows a line over the talker, replacing the one it had.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Only stores the line for later reads; unlike the game's chat, which draws floating text
        // over the talker, this stub shows nothing.
        if (talker == null) return;
        m_npcTexts[talker] = new NpcText
        {
            m_talker = talker, m_offset = offset, m_cullDistance = cullDistance, m_ttl = ttl,
            m_topic = topic, m_text = text, m_large = large, m_time = Time.time
        };
    }

    /// <summary>The last line the talker said, or null.</summary>
    public string GetNpcText(GameObject talker) => GetNpcTextInfo(talker)?.m_text;

    public NpcText GetNpcTextInfo(GameObject talker) =>
        talker != null && m_npcTexts.TryGetValue(talker, out NpcText t) ? t : null;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public struct Message
    {
        public MessageType Type;
        public string Text;
        public int Amount;
        public Sprite Icon;
    }

    public static MessageHud instance;
    public readonly List<Message> m_messages = new List<Message>();

    public string LastMessage { get; private set; }
    public MessageType LastType { get; private set; }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Only records the message for later checks; the game's HUD shows it on screen, while this
        // stub draws nothing.
        LastMessage = text;
        LastType = type;
        m_messages.Add(new Message { Type = type, Text = text, Amount = amount, Icon = icon });
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    /// <summary>
    /// Show and Hide only set the flag that IsVisible reads; the game's inventory window also opens
    /// or closes its panel.
    /// </summary>
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}
