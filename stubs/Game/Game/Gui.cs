// Stand-in for the game's HUD, camera, messages, console focus and menus, input wrapper,
// localization, sound manager, day clock, spawn system and the static helpers (Utils,
// GetStableHashCode). Plain state; the HUD and camera call the methods the plug-in patches.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace TMPro
{
    /// <summary>
    /// TextMeshProUGUI here is a plain Behaviour whose text and color are bare fields, with no
    /// layout or rendering. In TextMeshPro it derives from TMP_Text, a UI Graphic, and text and
    /// color are properties whose setters mark the mesh for rebuilding.
    /// </summary>
    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
        public Color color = new(1f, 1f, 1f);
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public Color m_color = new(1f, 1f, 1f);
    public void SetValue(float v) => m_value = Mathf.Clamp(v, 0f, 1f);
    public void SetColor(Color c) => m_color = c;

    /// <summary>A bar as the HUD lays it out: its own object under a parent, with a RectTransform.</summary>
    public static GuiBar Create(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        return go.AddComponent<GuiBar>();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_mountPanel;
    private GuiBar m_mountHealthBarFast;
    private GuiBar m_mountHealthBarSlow;
    public GuiBar m_mountStaminaBar;

    public void Awake()
    {
        instance = this;
        m_mountPanel = new GameObject("MountPanel");
        m_mountPanel.transform.SetParent(transform, false);
        m_mountHealthBarFast = GuiBar.Create("HealthFast", m_mountPanel.transform);
        m_mountHealthBarSlow = GuiBar.Create("HealthSlow", m_mountPanel.transform);
        m_mountStaminaBar = GuiBar.Create("Stamina", m_mountPanel.transform);
        m_mountPanel.SetActive(false);
    }

    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateMount(Player.m_localPlayer, UnityEngine.Time.deltaTime);
    }

    public void UpdateMount(Player player, float dt)
    {
        Sadle sadle = player.GetDoodadController() as Sadle;
        if (sadle == null || !player.IsRiding()) { m_mountPanel.SetActive(false); return; }
        m_mountPanel.SetActive(true);
        Character mount = sadle.GetCharacter();
        m_mountHealthBarFast.SetValue(mount.GetHealthPercentage());
        m_mountHealthBarSlow.SetValue(mount.GetHealthPercentage());
        m_mountStaminaBar.SetValue(sadle.GetStamina() / sadle.GetMaxStamina());
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new();

    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMPro.TextMeshProUGUI m_name;
        public GuiBar m_healthFast;
        public GuiBar m_healthSlow;
        public GuiBar m_healthFastFriendly;
    }

    public void Awake() => instance = this;

    public void LateUpdate()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Player.m_localPlayer.GetDoodadController() as Sadle, UnityEngine.Time.deltaTime);
    }

    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        foreach (Character character in Character.GetAllCharacters().ToList())
        {
            if (character == player || character.IsPlayer()) continue;
            bool near = Vector3.Distance(character.transform.position, player.transform.position) < m_maxShowDistance;
            if (!near) continue;
            if (!m_huds.TryGetValue(character, out HudData hud)) m_huds[character] = hud = CreateHud(character);
            hud.m_name.text = character.GetHoverName();
            hud.m_healthFast.SetValue(character.GetHealthPercentage());
            hud.m_healthSlow.SetValue(character.GetHealthPercentage());
            hud.m_healthFastFriendly.SetValue(character.GetHealthPercentage());
            bool friendly = character.IsTamed();
            hud.m_healthFast.gameObject.SetActive(!friendly);
            hud.m_healthFastFriendly.gameObject.SetActive(friendly);
        }
        foreach (var pair in m_huds.Where(p => p.Key == null).ToList())
        {
            Destroy(pair.Value.m_gui);
            m_huds.Remove(pair.Key);
        }
    }

    private HudData CreateHud(Character character)
    {
        var gui = new GameObject("EnemyHud");
        gui.transform.SetParent(transform, false);
        gui.AddComponent<RectTransform>();
        var name = new GameObject("Name");
        name.transform.SetParent(gui.transform, false);
        return new HudData
        {
            m_character = character,
            m_gui = gui,
            m_name = name.AddComponent<TMPro.TextMeshProUGUI>(),
            m_healthFast = GuiBar.Create("HealthFast", gui.transform),
            m_healthSlow = GuiBar.Create("HealthSlow", gui.transform),
            m_healthFastFriendly = GuiBar.Create("HealthFastFriendly", gui.transform)
        };
    }
}

/// <summary>The game camera: behind the local player at m_distance; the mouse wheel zooms within min/max.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_distance = 4f;
    public float m_zoomSens = 10f;

    public void Awake()
    {
        instance = this;
        if (GetComponent<UnityEngine.Camera>() == null) gameObject.AddComponent<UnityEngine.Camera>();
    }

    public void LateUpdate() => UpdateCamera(UnityEngine.Time.deltaTime);

    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_distance = Mathf.Clamp(m_distance - Input.mouseScrollDelta.y * m_zoomSens * dt, m_minDistance, m_maxDistance);
        transform.rotation = player.transform.rotation;
        transform.position = player.m_eye.position - transform.forward * m_distance;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_messages = new();

    public void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add(text);
        System.Console.WriteLine("[" + type + "] " + text);
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    public readonly List<string> m_npcTexts = new();

    public override void Awake() => instance = this;
    public bool HasFocus() => m_focused;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.Add(text);
        System.Console.WriteLine("[" + talker.name + "] " + Localization.instance.Localize(text));
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public Container m_currentContainer;

    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Minimap : MonoBehaviour
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public class Localization
{
    public static Localization instance { get; } = new();
    public readonly Dictionary<string, string> m_translations = new();

    /// <summary>Each $token with a translation is replaced by it; others stay as they are.</summary>
    public string Localize(string text) =>
        m_translations.Count == 0 || text == null ? text : m_translations.Aggregate(text, (t, p) => t.Replace("$" + p.Key, p.Value));
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    public void Awake()
    {
        instance = this;
        m_masterMixer ??= new AudioMixer { name = "Master" };
        if (m_masterMixer.groups.Count == 0)
            foreach (string path in new[] { "Master", "Master/SFX", "Master/Music", "Master/GUI", "Master/Ambient" })
                m_masterMixer.groups.Add(new AudioMixerGroup(path));
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayFraction = 0.5f;
    public void Awake() => instance = this;
    public float GetDayFraction() => m_dayFraction;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new();
        public bool m_spawnAtNight = true, m_spawnAtDay = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_minOceanDepth, m_maxOceanDepth;
        public bool m_inForest = true, m_outsideForest = true;
        public bool m_huntPlayer;
        public int m_maxLevel = 1;
    }

    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        string name = prefab.name;
        return Character.GetAllCharacters().Count(c =>
            Utils.GetPrefabName(c.gameObject) == name && Vector3.Distance(c.transform.position, center) < maxRange &&
            (!procreationOnly || c.GetComponent<Procreation>()?.ReadyForProcreation() == true));
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

public static class Utils
{
    /// <summary>The prefab's name: the object's name up to "(Clone)" or " (".</summary>
    public static string GetPrefabName(this GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut < 0) cut = name.IndexOf(" (", StringComparison.Ordinal);
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static UnityEngine.Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.GetComponent<UnityEngine.Camera>() : null;

    /// <summary>The stand-in has no screen projection: a world point maps to itself.</summary>
    public static Vector3 WorldToScreenPointScaled(UnityEngine.Camera camera, Vector3 p) => p;

    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}
