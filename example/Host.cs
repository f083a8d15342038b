// The host's part only: starts the plug-in as BepInEx and the game would (config folder, Awake,
// Jotunn's prefab event), builds a small world over the stand-ins in stubs/ (flat ground, a biome,
// rain, the trophy and Kvastur prefabs, one local player), runs the game loop frame by frame and
// reads a line script. No job's logic is here: it only calls what the game would call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VassouraKvastur;

/// <summary>
/// Runs the plug-in through a scripted session. The constructor makes the config and cache folders
/// and registers the game singletons and the item and creature prefabs. Only after that does it
/// create the plug-in, and only after the plug-in exists does it raise Jotunn's prefab event and
/// spawn the local player. Run parses one script line, changes input, world or inventory, and then
/// calls Print to report the resulting state. Wait advances time in fixed frames and turns held
/// keys into movement on each frame. Relog carries custom data and items over to a fresh player
/// object, and Dispose resets the engine and removes the plug-in's patches.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Fixed step in seconds for every simulated frame, so Wait(1) runs 50 frames.
    /// </summary>
    public const float Frame = 0.02f;
    readonly TextWriter output;
    readonly GameObject prefabs = new GameObject("prefabs");
    public Player Player;
    public Character Enemy;
    /// <summary>
    /// Count of chat bubbles already printed, so each Print writes only the bubbles added since the
    /// last one.
    /// </summary>
    int bubblesShown;
    /// <summary>
    /// Custom data and items copied by Relog and applied by Spawn to the new player; both are empty
    /// on the first spawn.
    /// </summary>
    readonly Dictionary<string, string> profile = new Dictionary<string, string>();
    readonly List<ItemDrop.ItemData> saved = new List<ItemDrop.ItemData>();
    readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

    public Host(string dir, TextWriter output)
    {
        this.output = output;
        Paths.ConfigPath = Path.Combine(dir, "config");
        Paths.CachePath = Path.Combine(dir, "cache");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.CachePath);
        // Every prefab is parented under this object, so keeping it inactive keeps the prefabs
        // inactive in the hierarchy as templates rather than live objects.
        prefabs.SetActive(false);

        // Every singleton is assigned to its static instance before the plug-in is created, so its
        // Awake can already reach them.
        var game = new GameObject("_GameMain");
        ZNet.instance = game.AddComponent<ZNet>();
        ZNetScene.instance = game.AddComponent<ZNetScene>();
        ObjectDB.instance = game.AddComponent<ObjectDB>();
        EnvMan.instance = game.AddComponent<EnvMan>();
        ZoneSystem.instance = game.AddComponent<ZoneSystem>();
        Chat.instance = game.AddComponent<Chat>();
        Hud.instance = game.AddComponent<Hud>();
        GameCamera.instance = new GameObject("camera").AddComponent<GameCamera>();
        // Lets the creature's name token $enemy_kvastur localize to Kvastur in English.
        Localization.AddWord("English", "enemy_kvastur", "Kvastur");
        Heightmap.Current = Heightmap.Biome.Meadows;

        // the game's prefabs: the trophy (a mesh to build the broom from), materials and the creature
        GameObject trophy = Item("TrophyKvastur", "$item_trophy_kvastur", 2f, true);
        var mesh = new GameObject("trophy_mesh");
        mesh.transform.SetParent(trophy.transform, false);
        // Only bounds are set: a 0.3 by 0.3 by 1 box centred on the origin, with no vertices.
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.3f, 0.3f, 1f)) };
        mesh.AddComponent<MeshRenderer>();
        Item("Eitr", "$item_eitr", 1f, true);
        Item("Ectoplasm", "$item_ectoplasm", 0.5f, true);
        // Copper ore is the only one of these registered items that is not teleportable, so
        // carrying it trips Mind's metal check, which refuses a mount or lands the broom.
        Item("CopperOre", "$item_copperore", 10f, false);
        Item("Stone", "$item_stone", 1f, true);
        GameObject kvastur = Prefab("Kvastur");
        kvastur.AddComponent<ZNetView>();
        kvastur.AddComponent<Humanoid>().m_name = "$enemy_kvastur";
        kvastur.AddComponent<MonsterAI>();
        kvastur.AddComponent<CharacterDrop>();
        // The creature is registered with ZNetScene rather than ObjectDB, because Mind.Release
        // looks it up there by the name Kvastur.
        ZNetScene.instance.m_prefabs.Add(kvastur);

        // BepInEx: load the plug-in; then Jotunn: the game's prefabs are available
        new GameObject("BepInEx_Manager").AddComponent<VassouraKvastur.Plugin>();
        output.WriteLine("config: " + Path.Combine(Paths.ConfigPath, VassouraKvastur.Plugin.Id + ".cfg"));
        output.WriteLine("visual config: " + Path.Combine(Paths.CachePath, "kvasturbroom-fixed.cfg"));
        // Lists every method patched under the plug-in's Harmony id as Type.Method.
        output.WriteLine("patched: " + string.Join(", ", new Harmony(VassouraKvastur.Plugin.Id).GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name)));
        // Raised only after the plug-in exists, so its handler for the prefab event is registered
        // by then.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Spawn();
    }

    GameObject Prefab(string name)
    {
        var g = new GameObject(name);
        g.transform.SetParent(prefabs.transform, false);
        return g;
    }

    /// <summary>
    /// Registers an item prefab in ObjectDB whose drop prefab is the prefab itself and whose shared
    /// name is the given token.
    /// </summary>
    GameObject Item(string name, string token, float weight, bool teleportable)
    {
        GameObject g = Prefab(name);
        ItemDrop.ItemData d = g.AddComponent<ItemDrop>().m_itemData;
        d.m_dropPrefab = g;
        d.m_shared.m_name = token;
        d.m_shared.m_weight = weight;
        d.m_shared.m_teleportable = teleportable;
        ObjectDB.instance.m_items.Add(g);
        return g;
    }

    // the game's player: a body with a visual child, a skeleton and hand attach points
    void Spawn(Vector3 at = default)
    {
        var g = new GameObject("Player");
        // Kept inactive until the bones, the visual and ZNetView are attached, so the components'
        // Awake runs only at the SetActive call below, with the whole body in place.
        g.SetActive(false);
        var visual = new GameObject("Visual");
        visual.transform.SetParent(g.transform, false);
        Transform Bone(string name, Transform parent, Vector3 at)
        {
            var b = new GameObject(name).transform;
            b.SetParent(parent, false);
            b.localPosition = at;
            return b;
        }
        // Hips sit 1 m above the body origin and Spine1 0.3 m above the hips; Print finds Spine1
        // by name to measure the lean.
        Transform hips = Bone("Hips", visual.transform, new Vector3(0f, 1f, 0f)), spine = Bone("Spine1", hips, new Vector3(0f, 0.3f, 0f));
        VisEquipment ve = g.AddComponent<VisEquipment>();
        foreach (string side in new[] { "Left", "Right" })
        {
            // Mirrors the offsets: the left hand ends 0.2+0.28+0.25 = 0.73 m to the side of the
            // spine at x −0.73, the right one at +0.73, and each foot 0.9 m below the hips.
            float x = side == "Left" ? -1f : 1f;
            Bone(side + "Foot", Bone(side + "Leg", Bone(side + "UpLeg", hips, new Vector3(0.1f * x, 0f, 0f)), new Vector3(0f, -0.45f, 0f)), new Vector3(0f, -0.45f, 0f));
            Transform hand = Bone(side + "Hand", Bone(side + "ForeArm", Bone(side + "Arm", spine, new Vector3(0.2f * x, 0.3f, 0f)), new Vector3(0.28f * x, 0f, 0f)), new Vector3(0.25f * x, 0f, 0f));
            if (side == "Left") ve.m_leftHand = hand; else ve.m_rightHand = hand;
            // Three chained bones per finger, named for example LeftHandIndex1 to LeftHandIndex3.
            foreach (string f in new[] { "Index", "Middle", "Ring", "Little", "Thumb" })
                Bone(side + "Hand" + f + "3", Bone(side + "Hand" + f + "2", Bone(side + "Hand" + f + "1", hand, new Vector3(0.04f * x, 0f, 0f)), new Vector3(0.03f * x, 0f, 0f)), new Vector3(0.02f * x, 0f, 0f));
        }
        g.AddComponent<ZNetView>();
        Player = g.AddComponent<Player>();
        // Writes Character's m_visual field by name through a Harmony field reference.
        AccessTools.FieldRefAccess<Character, GameObject>("m_visual")(Player) = visual;
        g.transform.position = at;
        g.SetActive(true);
        // The profile and items are restored before OnSpawned. Because this is a new player
        // object, Mind.EnsureLoaded reads the copied keys again.
        foreach (var kv in profile) Player.m_customData[kv.Key] = kv.Value;
        foreach (ItemDrop.ItemData item in saved) Player.GetInventory().AddItem(item);
        Player.m_localPlayer = Player;
        Player.OnSpawned(false);
    }

    /// <summary>
    /// Null when no item with the plug-in's token is in the inventory.
    /// </summary>
    public ItemDrop.ItemData Broom => Player.GetInventory().GetItem(VassouraKvastur.Plugin.ItemToken);

    // crafting: a new item from the registered prefab, at full durability
    public ItemDrop.ItemData Give(string prefab, float weight = -1f)
    {
        GameObject g = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData src = g.GetComponent<ItemDrop>().m_itemData;
        // The new item shares the prefab's SharedData and starts at its maximum durability.
        var item = new ItemDrop.ItemData { m_shared = src.m_shared, m_dropPrefab = g, m_durability = src.m_shared.m_maxDurability };
        // A non-negative weight gives the item its own SharedData carrying only the name and that
        // weight, so the prefab's shared weight is left untouched; "load 50" adds a stone weighing
        // 50.
        if (weight >= 0f) item.m_shared = new ItemDrop.ItemData.SharedData { m_name = src.m_shared.m_name, m_weight = weight };
        Player.GetInventory().AddItem(item);
        return item;
    }

    // the game's frame: the player controller reads input, then Unity runs the behaviours
    public void Wait(float seconds)
    {
        // The 1e-4 margin keeps float drift in t from adding an extra frame at the end.
        for (float t = 0f; t < seconds - 1e-4f; t += Frame)
        {
            if (Player)
            {
                Transform cam = GameCamera.instance.transform;
                // The camera's forward direction is flattened onto the ground. With the camera
                // facing +z, fwd is (0,0,1) and right = up × fwd = (1,0,0); W plus D gives
                // (1,0,1), which is not normalized.
                Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, fwd);
                Vector3 move = (Held(KeyCode.W) ? fwd : Vector3.zero) - (Held(KeyCode.S) ? fwd : Vector3.zero)
                             + (Held(KeyCode.D) ? right : Vector3.zero) - (Held(KeyCode.A) ? right : Vector3.zero);
                Player.SetControls(move, false, false, false, false, false, false, Held(KeyCode.Space), false, Held(KeyCode.LeftShift), false, false);
            }
            Engine.Step(Frame);
            // Clearing KeysDown after each frame makes a "key" press last exactly one frame, while
            // held Keys stay until "release".
            ZInput.KeysDown.Clear();
        }
    }

    bool Held(KeyCode k) => ZInput.Keys.Contains(k);

    /// <summary>
    /// The attacker is the last creature spawned with the enemy command, or null if none has been.
    /// </summary>
    public void Hit(float damage) => Player.Damage(new HitData { m_damage = damage, m_attacker = Enemy });

    /// <summary>
    /// Places the creature the given distance along the player's facing and makes it the Enemy used
    /// by "hit" and "kill".
    /// </summary>
    public Character Spawn(string name, float distance)
    {
        var g = new GameObject(name);
        g.transform.position = Player.transform.position + Player.transform.forward * distance;
        g.AddComponent<ZNetView>();
        Enemy = g.AddComponent<Humanoid>();
        Enemy.m_name = name;
        g.AddComponent<MonsterAI>();
        return Enemy;
    }

    /// <summary>
    /// Companions are characters carrying Ally, the component Mind.Release adds to the creature it
    /// releases.
    /// </summary>
    public IEnumerable<Character> Companions => Character.GetAllCharacters().Where(c => c && c.GetComponent<Ally>());

    public void Relog()
    {
        // The position is kept so the new player spawns in the same place.
        Vector3 at = Player.transform.position;
        profile.Clear();
        foreach (var kv in Player.m_customData) profile[kv.Key] = kv.Value;
        saved.Clear();
        // The items are copied before the destroy, so the list survives the old player.
        saved.AddRange(Player.GetInventory().GetAllItems());
        UnityEngine.Object.Destroy(Player.gameObject);
        Spawn(at);
    }

    /// <summary>Runs one script line; false on quit.</summary>
    public bool Run(string line)
    {
        string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return true;
        // N parses argument i with the invariant culture and falls back to def when it is absent:
        // "wait" waits 1 s and "wait 2.5" waits 2.5 s.
        float N(int i, float def) => a.Length > i ? float.Parse(a[i], CultureInfo.InvariantCulture) : def;
        // K takes a key name without regard to case, so "hold w" gives KeyCode.W.
        KeyCode K(string s) => Enum.Parse<KeyCode>(s, true);
        output.WriteLine("> " + line.Trim());
        switch (a[0])
        {
            case "quit": return false;
            case "seed": UnityEngine.Random.InitState((int)N(1, 0)); break;
            case "give":
                if (a[1] == "broom") Give(VassouraKvastur.Plugin.ItemName);
                else if (a[1] == "old") Player.GetInventory().AddItem(new ItemDrop.ItemData { m_dropPrefab = new GameObject(VassouraKvastur.Plugin.OldItemName), m_durability = N(2, 100f) });
                else for (int i = 0; i < N(2, 1); i++) Give(a[1]);
                break;
            case "use": Player.UseItem(Player.GetInventory(), Broom, true); break;
            // Holding Space also holds the Jump button.
            case "hold": ZInput.Keys.Add(K(a[1])); if (K(a[1]) == KeyCode.Space) ZInput.Buttons.Add("Jump"); break;
            case "release":
                if (a.Length > 1) ZInput.Keys.Remove(K(a[1])); else ZInput.Keys.Clear();
                // Jump is dropped only once Space is no longer held, which also happens when every
                // key is released.
                if (!ZInput.Keys.Contains(KeyCode.Space)) ZInput.Buttons.Remove("Jump");
                break;
            // The press is followed by one frame so that the frame reads it.
            case "key": ZInput.KeysDown.Add(K(a[1])); Wait(Frame); break;
            case "wait": Wait(N(1, 1f)); break;
            // The first number is yaw and the second pitch: "look 90 10" yields Euler(10, 90, 0).
            case "look": GameCamera.instance.transform.rotation = Quaternion.Euler(N(2, 0f), N(1, 0f), 0f); break;
            case "biome": Heightmap.Current = Enum.Parse<Heightmap.Biome>(a[1], true); break;
            case "rain": EnvMan.instance.Wet = a[1] == "on"; break;
            case "ground": ZoneSystem.instance.GroundHeight = N(1, 0f); break;
            case "load": Give("Stone", N(1, 0f)); break;
            case "eitr": Player.m_eitr = N(1, 100f); break;
            case "enemy": Spawn(a[1], N(2, 10f)); break;
            case "hit": Hit(N(1, 10f)); break;
            case "attack": // the player strikes the companion
                foreach (Character c in Companions.ToList()) c.Damage(new HitData { m_damage = N(1, 10f), m_attacker = Player });
                break;
            // The damage equals the enemy's current health.
            case "kill": Enemy.Damage(new HitData { m_damage = Enemy.GetHealth(), m_attacker = Player }); break;
            case "drop": // the named items leave the inventory
                // Items are removed straight from the list that GetAllItems returns.
                Player.GetInventory().GetAllItems().RemoveAll(i => i.m_dropPrefab && i.m_dropPrefab.name == a[1]);
                break;
            case "pickup": // everything lying in the world goes to the inventory
                foreach (ItemDrop d in ItemDrop.Instances.ToList())
                {
                    // The prefab is recovered by stripping "(Clone)" from the instance name.
                    Player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = d.m_itemData.m_shared, m_dropPrefab = ObjectDB.instance.GetItemPrefab(d.name.Replace("(Clone)", "")), m_durability = d.m_itemData.m_durability, m_stack = d.m_itemData.m_stack });
                    ZNetScene.instance.Destroy(d.gameObject);
                }
                break;
            case "durability": Broom.m_durability = N(1, 0f); break;
            case "custom": Player.m_customData[a[1]] = a[2]; break;
            case "lang": Localization.instance.Language = a[1] == "pt" ? "Portuguese_Brazilian" : "English"; break;
            case "relog": Relog(); break;
            // Returns before Print, so an unknown line prints no state.
            default: output.WriteLine("unknown command"); return true;
        }
        Print();
        return true;
    }

    /// <summary>
    /// Prints at most one decimal with the invariant culture: 3.14159 prints "3.1" and 4 prints
    /// "4".
    /// </summary>
    string F(float f) => f.ToString("0.#", CultureInfo.InvariantCulture);

    // what a player would see
    public void Print()
    {
        Vector3 pos = Player.transform.position;
        Vector3 v = Player.GetComponent<Rigidbody>().linearVelocity;
        output.WriteLine($"  player ({F(pos.x)}, {F(pos.y)}, {F(pos.z)}) height {F(pos.y - ZoneSystem.instance.GroundHeight)} speed {F(v.magnitude)} eitr {F(Player.GetEitr())} riding {VassouraKvastur.Broom.Riding}{(VassouraKvastur.Broom.Landing ? " landing" : "")} camera offset y {F(GameCamera.instance.Offset.y)}");
        Hud h = Hud.instance;
        if (h.m_mountPanel.activeSelf)
            output.WriteLine($"  hud: {h.m_mountNameText.text} health {h.m_mountHealthText.text} ({F(h.m_mountHealthBarFast.Value * 100)}%) stamina {h.m_mountStaminaText.text} ({F(h.m_mountStaminaBar.Value * 100)}%)");
        for (; bubblesShown < Chat.instance.Bubbles.Count; bubblesShown++)
            output.WriteLine($"  bubble {Chat.instance.Bubbles[bubblesShown].topic}: \"{Chat.instance.Bubbles[bubblesShown].text}\"");
        // This search covers only active transforms, so an inactive broom visual reads as hidden;
        // the Spine1 search below includes inactive ones.
        Transform broom = Player.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == "KvasturBroom_visual");
        Transform spine = Player.GetComponentsInChildren<Transform>(true).First(t => t.name == "Spine1");
        ZDO zdo = Player.GetComponent<ZNetView>().GetZDO();
        // Sweeping lasts while network time is below the value Mind.Sweep stored. The lean is the
        // spine rotation's angle, 2·acos(|w|) with w capped at 1, so w = 0.966 gives about 30°.
        output.WriteLine($"  visual: broom {(broom ? "shown" : "hidden")}{(ZNet.instance.GetTimeSeconds() < zdo.GetFloat(BroomVisual.SweepKey) ? ", sweeping" : "")}, pose {(Player.GetComponent<ZSyncAnimation>().Bools.TryGetValue(VassouraKvastur.Plugin.SitAnimation.Value, out bool sit) && sit ? VassouraKvastur.Plugin.SitAnimation.Value : "standing")}, spine lean {F(2f * MathF.Acos(Math.Min(1f, Math.Abs(spine.localRotation.w))) * Mathf.Rad2Deg)}");
        foreach (Character c in Companions)
        {
            ZDO z = c.GetComponent<ZNetView>().GetZDO();
            // A companion counts as an ally only if it has the ally flag and is tamed; otherwise
            // the leaving flag decides, and anything else is hostile.
            string mode = z.GetBool(Ally.KeyAlly) && c.IsTamed() ? "ally" : z.GetBool(Ally.KeyLeaving) ? "leaving" : "hostile";
            output.WriteLine($"  companion {Localization.instance.Localize(c.m_name)}: {mode}, health {F(c.GetHealth())}, {F(Vector3.Distance(c.transform.position, pos))} m away; hover \"{Localization.instance.Localize(c.GetHoverText())}\"");
        }
        output.WriteLine("  inventory: " + string.Join(", ", Player.GetInventory().GetAllItems().Select(i =>
            Localization.instance.Localize(i.m_shared.m_name) + (i.m_shared.m_useDurability ? " (durability " + F(i.m_durability) + ")" : "") + (i.m_stack > 1 ? " x" + i.m_stack : ""))));
        if (ItemDrop.Instances.Count > 0)
            output.WriteLine("  on the ground: " + string.Join(", ", ItemDrop.Instances.Select(d => Localization.instance.Localize(d.m_itemData.m_shared.m_name) + (d.m_itemData.m_stack > 1 ? " x" + d.m_itemData.m_stack : ""))));
    }

    public void Dispose()
    {
        Engine.Reset(); // the game quits: every object goes, the patches still applied
        // Patches are removed after the reset, because Engine.Reset leaves them applied.
        new Harmony(VassouraKvastur.Plugin.Id).UnpatchAll(VassouraKvastur.Plugin.Id);
        // Clears the static local player and the language so a later Host starts from English with
        // no player.
        Player.m_localPlayer = null;
        Localization.instance.Language = "English";
    }
}
