// Stand-in for the game's own types: plain versions of what the mod calls and patches, enough for
// a world with portals, one player and a large map to run with no engine. Methods that the mod
// patches are kept from being inlined, so the patches reach every caller.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum PlayerStatType { PortalsUsed }

public enum GlobalKeys { NoPortals, NoBossPortals, activeBosses }

public static class MessageHud
{
    public enum MessageType { Center = 2 }
}

public sealed class Localization
{
    public static readonly Localization instance = new Localization();
    private string language = "English";

    public void SetLanguage(string language) => this.language = language;

    public string GetSelectedLanguage() => language;
}

public static class ZInput
{
    public static Vector2 pointerPosition { get; set; }
}

// The game shows no text field of its own here.
public static class TextInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public static class PlayerController
{
    // Input moves the player unless a text field holds the keyboard.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TakeInput() => !TextInput.IsVisible();
}

public sealed class ItemDrop
{
    public sealed class ItemData
    {
        public string m_name = "";
        public bool m_teleportable = true;
    }
}

public sealed class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool IsTeleportable() => m_inventory.All(item => item.m_teleportable);
}

public class Character : MonoBehaviour
{
    private Rigidbody m_body;
    private Vector3 m_currentVel;
    public bool m_dead;
    public bool m_teleporting;
    public string m_lastMessage;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
    }

    public bool IsDead() => m_dead;

    public bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// Only the text is kept, in m_lastMessage, so it can be read back; nothing is shown, whereas
    /// the game shows a local player's message on its HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        m_lastMessage = msg;
    }
}

public sealed class Player : Character
{
    public static Player m_localPlayer;
    public bool m_autoRun;
    public readonly Inventory m_inventory = new Inventory();

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    /// <summary>
    /// The body is empty here, so when StandInGame.Spawn calls it, a patch on it is the only code
    /// that runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }

    public bool IsTeleportable(bool allowAllItems) => allowAllItems || m_inventory.IsTeleportable();

    // The jump lands at once: there is no area to load.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }

        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
}

// A portal leads to the other portal with the same tag.
public sealed class TeleportWorld : MonoBehaviour
{
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = Target();
        if (target == null || !player.IsTeleportable(m_allowAllItems))
        {
            return;
        }

        Quaternion facing = target.GetRotation();
        player.TeleportTo(target.GetPosition() + facing * Vector3.forward * m_exitDistance + Vector3.up, facing, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveTarget() => Target() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => Target() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTag(long sender, string tag)
    {
        m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
    }

    private ZDO Target()
    {
        ZDO own = m_nview.GetZDO();
        string tag = own.GetString(ZDOVars.s_tag, "");
        return tag == "" ? null : ZDOMan.instance.GetPortalList().FirstOrDefault(z => z != own && z.GetString(ZDOVars.s_tag, "") == tag);
    }
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    // The world is already in place when the stand-in session starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats[stat] = m_playerStats.GetValueOrDefault(stat) + amount;
    }
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly Dictionary<GlobalKeys, float> keys = new Dictionary<GlobalKeys, float>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    public void SetGlobalKey(GlobalKeys key, float value = 0f) => keys[key] = value;

    public bool GetGlobalKey(GlobalKeys key) => keys.ContainsKey(key);

    public bool GetGlobalKey(GlobalKeys key, out float value) => keys.TryGetValue(key, out value);
}

public sealed class RandomEvent
{
    public string m_name = "";
}

public sealed class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_bossEvent;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    public RandomEvent GetBossEvent() => m_bossEvent;
}

// The large map fills the screen and shows LargeZoom times the map's size from top to bottom,
// centred on the player moved by m_mapOffset; screen y grows upward, as the pointer's does.
public sealed class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon4 }

    public sealed class PinNameData
    {
        public TMP_Text PinNameText;
    }

    public sealed class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public RectTransform m_uiElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_pinSizeLarge = 32f;
    private Vector3 m_mapOffset;
    private float m_showNamesZoom = 0.5f;
    private GameObject m_pinNamePrefab;
    private readonly List<PinData> m_pins = new List<PinData>();

    public float LargeZoom { get; set; } = 0.1f;

    private void Awake()
    {
        instance = this;
        m_largeRoot = new GameObject("large", typeof(RectTransform));
        m_largeRoot.SetActive(false);
        m_mapImageLarge = new GameObject("map_large", typeof(RectTransform)).AddComponent<RawImage>();
        m_mapImageLarge.transform.parent = m_largeRoot.transform;
        ((RectTransform)m_mapImageLarge.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        m_pinRootLarge = (RectTransform)new GameObject("pins_large", typeof(RectTransform)).transform;
        m_pinRootLarge.parent = m_largeRoot.transform;
        m_pinNamePrefab = new GameObject("PinName", typeof(RectTransform), typeof(TMP_Text));
        m_pinNamePrefab.GetComponent<TMP_Text>().fontSize = 18f;
        m_pinNamePrefab.SetActive(false);
    }

    private void OnDestroy()
    {
        instance = null;
    }

    private void Update()
    {
        if (m_mode == MapMode.Large)
        {
            UpdatePins();
        }
    }

    // A world played without a map has no large map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        if (mode == MapMode.Large && Game.m_noMap)
        {
            return;
        }

        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    /// <summary>
    /// isChecked and ownerID are dropped here, and PinData has no field for either, while the
    /// game's pins keep both.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        if (pin.m_uiElement != null)
        {
            Destroy(pin.m_uiElement.gameObject);
        }
    }

    // The map's own left click does nothing here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
    }

    // A double click marks the place under the pointer with a pin.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick()
    {
        Vector3 centre = Centre();
        float metres = PixelsPerMetre();
        Vector2 pointer = ZInput.pointerPosition;
        Vector3 place = new Vector3(centre.x + (pointer.x - Screen.width / 2f) / metres, 0f, centre.z + (pointer.y - Screen.height / 2f) / metres);
        AddPin(place, PinType.Icon0, "", true, false, 0L);
    }

    // Places each pin on the screen, and its name while the zoom is below m_showNamesZoom.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        Vector3 centre = Centre();
        float metres = PixelsPerMetre();
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                pin.m_uiElement = (RectTransform)new GameObject("pin", typeof(RectTransform)).transform;
                pin.m_uiElement.parent = m_pinRootLarge;
                pin.m_uiElement.sizeDelta = new Vector2(m_pinSizeLarge, m_pinSizeLarge);
            }

            pin.m_uiElement.position = new Vector3(Screen.width / 2f + (pin.m_pos.x - centre.x) * metres, Screen.height / 2f + (pin.m_pos.z - centre.z) * metres, 0f);
            bool named = LargeZoom < m_showNamesZoom && !string.IsNullOrEmpty(pin.m_name);
            if (named && pin.m_NamePinData == null)
            {
                TMP_Text text = Instantiate(m_pinNamePrefab, pin.m_uiElement).GetComponent<TMP_Text>();
                text.text = pin.m_name;
                pin.m_NamePinData = new PinNameData { PinNameText = text };
            }

            pin.m_NamePinData?.PinNameText.gameObject.SetActive(named);
        }
    }

    private Vector3 Centre() => (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero) + m_mapOffset;

    private float PixelsPerMetre() => ((RectTransform)m_mapImageLarge.transform).rect.height / (LargeZoom * m_textureSize * m_pixelSize);
}
