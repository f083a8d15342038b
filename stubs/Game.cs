// Stand-in for the game's own assembly (the host game), not the game itself: only the types and members
// that src/ calls. Inventories, ZDO values, input state, chat bubbles, the mount HUD and localization
// really keep and answer what they are given; the world, physics, AI and networking are plain stand-ins
// that let the plug-in's code run. The patched methods are real, non-inlined methods.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class VisEquipment : MonoBehaviour { public Transform m_rightHand, m_leftHand; }

public static class Menu { public static bool Visible; public static bool IsVisible() => Visible; }
public static class InventoryGui { public static bool Visible; public static bool IsVisible() => Visible; }
public class Console { public static bool Visible; public static bool IsVisible() => Visible; }

public class ZDO
{
    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    T Get<T>(string key, T def) => values.TryGetValue(key, out object v) && v is T t ? t : def;
    public void Set(string key, float v) => values[key] = v;
    public void Set(string key, bool v) => values[key] = v;
    public void Set(string key, long v) => values[key] = v;
    public void Set(string key, string v) => values[key] = v;
    public float GetFloat(string key, float def = 0f) => Get(key, def);
    public bool GetBool(string key, bool def = false) => Get(key, def);
    public long GetLong(string key, long def = 0L) => Get(key, def);
    public string GetString(string key, string def = "") => Get(key, def);
}

public class ZNetView : MonoBehaviour
{
    readonly ZDO zdo = new ZDO();
    public ZDO GetZDO() => zdo;
    public bool IsValid() => !destroyed;
    /// <summary>
    /// Always true here; in the game only the peer that owns the ZDO gets true.
    /// </summary>
    public bool IsOwner() => true;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>
    /// Gives local frame time here, not the game's network time.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.Find(g => g && g.name == name);
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZSyncAnimation : MonoBehaviour
{
    public readonly List<string> Triggers = new List<string>();
    public readonly Dictionary<string, bool> Bools = new Dictionary<string, bool>();
    public void SetTrigger(string name) => Triggers.Add(name);
    public void SetBool(string name, bool value) => Bools[name] = value;
}

/// <summary>Answers from the key and button state that the host loop sets.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
    public static readonly HashSet<string> Buttons = new HashSet<string>();
    public static float JoyRTrigger, JoyLTrigger;
    public static bool GetKey(KeyCode key, bool logWarning = true) => Keys.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => KeysDown.Contains(key);
    public static bool GetButton(string name) => Buttons.Contains(name);
    public static float GetJoyRTrigger() => JoyRTrigger;
    public static float GetJoyLTrigger() => JoyLTrigger;
}

/// <summary>The world: one biome, flat ground at a height, and the weather, as the host sets them.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool Wet;
    public bool IsWet() => Wet;
}

public static class Heightmap
{
    /// <summary>
    /// The game's Biome is a flags enum with power-of-two values, so these numbers do not match it.
    /// </summary>
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }
    public static Biome Current = Biome.Meadows;
    /// <summary>
    /// The point is ignored; the game looks up the biome at that position.
    /// </summary>
    public static Biome FindBiome(Vector3 point) => Current;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float GroundHeight;
    /// <summary>
    /// The same height comes back for any point; the game samples the terrain there.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => GroundHeight;
}

public class Skills { public enum SkillType { None, Ride = 110 } }

public class Localization
{
    public static Localization instance = new Localization();
    static readonly Dictionary<string, Dictionary<string, string>> words = new Dictionary<string, Dictionary<string, string>>();
    public string Language = "English";
    internal static void AddWord(string lang, string key, string value)
    {
        if (!words.TryGetValue(lang, out var d)) words[lang] = d = new Dictionary<string, string>();
        d[key] = value;
    }
    public string GetSelectedLanguage() => Language;
    // replaces each $token in the text with its word, in the selected language or English
    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$(\w+)", m =>
    {
        foreach (string lang in new[] { Language, "English" })
            if (words.TryGetValue(lang, out var d) && d.TryGetValue(m.Groups[1].Value, out string w)) return w;
        return m.Value;
    });
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool Focus;
    public readonly List<(GameObject who, string topic, string text)> Bubbles = new List<(GameObject, string, string)>();
    public bool HasFocus() => Focus;
    /// <summary>
    /// Offset, cull distance, time to live and size are dropped; the game shows a floating text
    /// bubble for the time to live.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
        => Bubbles.Add((talker, topic, text));
}

public class GuiBar : MonoBehaviour { public float Value; public void SetValue(float v) => Value = v; }

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_mountPanel = new GameObject("mountPanel");
    public Image m_mountIcon = new Image();
    public GuiBar m_mountHealthBarSlow = new GameObject("hs").AddComponent<GuiBar>();
    public GuiBar m_mountHealthBarFast = new GameObject("hf").AddComponent<GuiBar>();
    public GuiBar m_mountStaminaBar = new GameObject("st").AddComponent<GuiBar>();
    public Text m_mountHealthText = new Text(), m_mountStaminaText = new Text(), m_mountNameText = new Text();

    /// <summary>
    /// Always hides the panel; in the game it shows and fills the panel while the local player
    /// rides a mount.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMount(Player player, float dt) => m_mountPanel.SetActive(false);

    void Awake() => m_mountPanel.SetActive(false);
    void Update() { if (Player.m_localPlayer) UpdateMount(Player.m_localPlayer, Time.deltaTime); }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraBaseOffset(Player player) => player.GetHeadPoint() - player.transform.position;

    public Vector3 Offset;
    // follows the local player from 4 m behind its base offset
    void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (!p) return;
        Offset = GetCameraBaseOffset(p);
        transform.position = p.transform.position + Offset - transform.forward * 4f;
    }
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    /// <summary>The items lying in the world.</summary>
    public static readonly List<ItemDrop> Instances = new List<ItemDrop>();
    // a new drop lies in the world at full durability
    void Awake() { Instances.Add(this); m_itemData.m_durability = m_itemData.m_shared.m_maxDurability; }
    void OnDestroy() => Instances.Remove(this);

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Misc = 16, Trophy = 13 }
        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f, m_maxDurability = 100f, m_durabilityPerLevel, m_durabilityDrain;
            public bool m_teleportable = true, m_useDurability, m_canBeReparied = true;
            public Sprite[] m_icons = new Sprite[0];
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public float GetWeight() => m_shared.m_weight * m_stack;
    }
}

/// <summary>Really holds items: add, remove, weight and count.</summary>
public class Inventory
{
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => items;
    /// <summary>
    /// Always succeeds and appends, with no grid slots, stacking or size limit; the game's AddItem
    /// can fail when the inventory is full.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item) { items.Add(item); return true; }
    public bool RemoveItem(ItemDrop.ItemData item) => items.Remove(item);
    public float GetTotalWeight() { float w = 0f; foreach (var i in items) w += i.GetWeight(); return w; }
    public bool HaveItem(string name, bool matchWorldLevel = true) => items.Exists(i => i.m_shared.m_name == name);
    /// <summary>
    /// Matches the shown name only; quality and the prefab-name flag are ignored, unlike the game.
    /// </summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) => items.Find(i => i.m_shared.m_name == name);
    public bool IsTeleportable() => items.TrueForAll(i => i.m_shared.m_teleportable);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.Find(g => g && g.name == name);
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true, m_dontScale;
    }
    public List<Drop> m_drops = new List<Drop>();
}

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building, Theif }
    public bool Aggravated;
    public void SetAggravated(bool aggro, AggravatedReason reason) => Aggravated = aggro;
    // two sides: players with their tamed creatures, and the wild
    public static bool IsEnemy(Character a, Character b) => (a.IsPlayer() || a.IsTamed()) != (b.IsPlayer() || b.IsTamed());
}

public class MonsterAI : BaseAI
{
    GameObject follow;
    public GameObject GetFollowTarget() => follow;
    public void SetFollowTarget(GameObject go) => follow = go;
    public void MoveTowards(Vector3 dir, bool run) => transform.position += dir * (run ? 7f : 4f) * Time.deltaTime;

    void FixedUpdate() => UpdateAI(Time.deltaTime);

    // the plain part: walk to the follow target
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool UpdateAI(float dt)
    {
        Vector3 to = follow ? follow.transform.position - transform.position : Vector3.zero;
        to.y = 0f;
        if (to.magnitude > 3f) MoveTowards(to.normalized, false);
        return true;
    }
}

public class Character : MonoBehaviour
{
    static readonly List<Character> all = new List<Character>();
    public string m_name = "";
    protected Rigidbody m_body;
    protected Vector3 m_moveDir, m_currentVel;
    protected bool m_run, m_tamed, m_dead, m_attached, m_swimming, m_teleporting, m_crouch;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected float m_maxAirAltitude, m_lastGroundTouch, m_health = 100f;
    protected ZSyncAnimation m_zanim;
    protected GameObject m_visual;
    public bool m_onGround = true;

    public static List<Character> GetAllCharacters() => all;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        all.Add(this);
        m_body = gameObject.GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        m_zanim = gameObject.GetComponent<ZSyncAnimation>() ?? gameObject.AddComponent<ZSyncAnimation>();
        m_visual = m_visual ?? gameObject;
    }

    protected virtual void OnDestroy() => all.Remove(this);

    /// <summary>The physics step: the motion sets the body's velocity, then gravity and the ground move it.</summary>
    protected virtual void FixedUpdate()
    {
        float dt = Time.deltaTime;
        UpdateMotion(dt);
        Vector3 v = m_body.linearVelocity;
        if (m_body.useGravity && !m_onGround) v.y -= 20f * dt;
        Vector3 pos = transform.position + v * dt;
        float ground = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
        m_onGround = pos.y <= ground + 0.01f;
        if (m_onGround) { pos.y = ground; if (v.y < 0f) v.y = 0f; }
        m_body.linearVelocity = v;
        transform.position = pos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateMotion(float dt)
    {
        m_currentVel = m_moveDir * (m_run ? 7f : 4f);
        m_body.linearVelocity = new Vector3(m_currentVel.x, m_body.linearVelocity.y, m_currentVel.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Jump(bool force = false) { if (m_onGround) m_body.linearVelocity.y = 8f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Damage(HitData hit) { m_health -= hit.m_damage; if (m_health <= 0f && !m_dead) OnDeath(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        CharacterDrop cd = GetComponent<CharacterDrop>();
        // Every drop spawns once with its minimum amount; the game rolls each drop's chance and an
        // amount between minimum and maximum, scaled by level.
        if (cd)
            foreach (CharacterDrop.Drop d in cd.m_drops)
                UnityEngine.Object.Instantiate(d.m_prefab, transform.position, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = d.m_amountMin;
        ZNetScene.instance?.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => m_name;

    protected bool TakeInput() => !(Chat.instance && Chat.instance.HasFocus());
    protected void UpdateEyeRotation() { }
    protected void SetCrouch(bool crouch) => m_crouch = crouch;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsDead() => m_dead;
    public bool IsAttached() => m_attached;
    public bool IsSwimming() => m_swimming;
    public bool IsTeleporting() => m_teleporting;
    public bool IsOnGround() => m_onGround;
    public float GetHealth() => m_health;
    public void SetHealth(float health) => m_health = health;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Empty here; in the game this uses, equips or consumes the item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public GameObject m_hovering;
    public float m_eitr = 100f, m_maxCarryWeight = 300f;
    public float GetEitr() => m_eitr;
    public void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    /// <summary>
    /// Always 0 here; the game gives the skill's level as a fraction of 100.
    /// </summary>
    public float GetSkillFactor(Skills.SkillType skill) => 0f;
    public static List<Player> GetAllPlayers() => players;
    public override bool IsPlayer() => true;
    /// <summary>
    /// Every player gets 1 here, where the game gives each player its own ID.
    /// </summary>
    public long GetPlayerID() => 1L;
    public GameObject GetHoverObject() => m_hovering;
    public bool HandItemsHidden;
    public void HideHandItems(bool onlyRightHand = false, bool animation = true) => HandItemsHidden = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() { base.Awake(); players.Add(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy() { base.OnDestroy(); players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only the move direction, run and jump are used; the game also acts on attack, block,
        // crouch, dodge and auto-run.
        m_moveDir = movedir; m_run = run;
        if (jump) Jump();
    }
}
