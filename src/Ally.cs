/*
 * Adds a companion component to any creature whose ZDO carries the ally or leaving flag, attaching
 * it in a Character.Awake postfix. On the owning client, Update re-points the follow target at the
 * owner every two seconds. It turns the companion back into a broom item once the leave timer runs
 * out, or after a stretch with no living enemy within 15 units, handing health back to Mind for
 * the local owner. Harmony patches route death, hover text, AI updates and player hits into the
 * component. Further patches, active only while Broom.Riding for the local player, drive the mount
 * panel, camera, inputs and provocation.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace VassouraKvastur
{
    // The Kvastur companion is a tamed creature, so the world saves it like any other tamed
    // creature. Flags in its ZDO mark it as ally or as leaving; only the owning client acts
    // on them. Leaving mode is saved via its ZDO so it survives a relog while walking away.
    internal sealed class Ally : MonoBehaviour, Interactable
    {
        /// <summary>
        /// CharacterAwakePatch reads KeyAlly and KeyLeaving from saved ZDOs, so changing these
        /// strings would leave existing companions' flags unread.
        /// </summary>
        internal const string KeyAlly = "vk_ally";
        internal const string KeyLeaving = "vk_leaving";
        internal const string KeyOwner = "vk_owner";
        /// <summary>
        /// A leaving companion without this value reads 0, so its leave timer counts from server
        /// time zero.
        /// </summary>
        internal const string KeyBorn = "vk_born"; // server time when it was dismissed

        private ZNetView nview;
        private Character ch;
        private MonsterAI ai;
        /// <summary>
        /// A negative value means the calm timer is not running; Update starts it on the first
        /// threat-free check and clears it whenever an enemy is near.
        /// </summary>
        private float calmSince = -1f;
        /// <summary>
        /// Time.time after which the follow target may be checked again.
        /// </summary>
        private float nextFollow;

        /// <summary>
        /// Needs both the ZDO flag and Character.IsTamed, so AllyDamagePatch clearing either one
        /// ends ally behaviour.
        /// </summary>
        internal bool IsAlly => nview && nview.IsValid() && nview.GetZDO().GetBool(KeyAlly, false) && ch && ch.IsTamed();
        internal bool IsLeaving => nview && nview.IsValid() && nview.GetZDO().GetBool(KeyLeaving, false);

        /// <summary>
        /// Linear scan for the player whose id matches the stored one; gives null when no listed
        /// player matches, including when the key is missing and reads as 0.
        /// </summary>
        private Player Owner
        {
            get
            {
                long uid = nview.GetZDO().GetLong(KeyOwner, 0L);
                foreach (Player p in Player.GetAllPlayers())
                    if (p.GetPlayerID() == uid) return p;
                return null;
            }
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            ch = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();

            // Death may drop the recipe - configurable. When enabled, the recipe's items
            // (100%, no level bonus) replace the creature's own drops.
            CharacterDrop cd = GetComponent<CharacterDrop>();
            if (cd && Plugin.DeathDropsRecipe.Value && ObjectDB.instance)
            {
                List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>();
                // Items whose prefab cannot be found are skipped, and if none resolve the creature
                // keeps its own drop table; a requirement of amount 3 drops exactly 3.
                foreach (RequirementConfig req in Plugin.ParseRecipe(Plugin.RecipeItems.Value))
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(req.Item);
                    if (!prefab) continue;
                    drops.Add(new CharacterDrop.Drop
                    {
                        m_prefab = prefab,
                        m_amountMin = req.Amount,
                        m_amountMax = req.Amount,
                        m_chance = 1f,
                        m_levelMultiplier = false,     // otherwise a companion drops much more
                        m_dontScale = true
                    });
                }
                if (drops.Count > 0) cd.m_drops = drops;
            }
        }

        // Hooked from Character.OnDeath (prefix) on the companion: store the companion's
        // condition in its owner's saved state.
        internal void OnDied()
        {
            Player owner = Owner;
            // Only the owner's own client writes, so several clients never store the same
            // companion's condition.
            if (!owner || owner != Player.m_localPlayer) return; // local only, single writer
            Mind.EnsureLoaded(owner);
            // With DeathWounds enabled the stored health becomes 1; otherwise it is reset to
            // MaxHealth.
            Mind.Health = Plugin.DeathWounds.Value ? 1f : Mind.MaxHealth;
            Mind.Save(owner);
        }

        private void Update()
        {
            // Ownership gate: only one client runs the follow, leave and calm logic, so a
            // dismissal spawns a single broom.
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return; // only the owning client acts

            if (IsAlly && ai && Time.time > nextFollow)
            {
                // Re-sets the target only when it differs, at most once every 2 seconds.
                nextFollow = Time.time + 2f;
                Player owner = Owner;
                if (owner && ai.GetFollowTarget() != owner.gameObject) ai.SetFollowTarget(owner.gameObject);
            }

            // Sits before the IsAlly return so a companion carrying only the leaving flag still
            // times out; with LeaveRunTime 20 and KeyBorn 100 it drops once server time passes
            // 120.
            if (IsLeaving && ZNet.instance.GetTimeSeconds() - nview.GetZDO().GetFloat(KeyBorn, 0f) > Plugin.LeaveRunTime.Value)
            {
                DropAsItem();
                return;
            }

            if (!IsAlly) return;

            // Any living character that BaseAI counts as an enemy within 15 units counts as a
            // threat.
            bool threat = false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c.IsDead() || c == ch) continue;
                if (BaseAI.IsEnemy(ch, c) && Vector3.Distance(c.transform.position, transform.position) < 15f) { threat = true; break; }
            }
            if (threat) { calmSince = -1f; return; }
            // Example: with CalmTime 10 and the first calm check at t=50, the companion reverts
            // after t=60 unless an enemy comes near and resets the timer.
            if (calmSince < 0f) { calmSince = Time.time; return; }
            if (Time.time - calmSince > Plugin.CalmTime.Value) DropAsItem();
        }

        // Reverts to the broom item where the companion stands, hands the companion's health
        // back to the owner's saved state, then despawns the companion.
        private void DropAsItem()
        {
            // Spawned 0.6 above the companion with a random yaw; if the prefab is missing, no item
            // appears but the companion is still despawned.
            GameObject broom = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Plugin.ItemName) : null;
            if (broom)
                Instantiate(broom, transform.position + Vector3.up * 0.6f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));

            Player owner = Owner;
            // Health goes back only for a local owner whose companion is still an ally, floored at
            // 1 so a companion at 0.4 health is saved as 1.
            if (owner == Player.m_localPlayer && owner && IsAlly)
            {
                Mind.EnsureLoaded(owner);
                Mind.Health = Mathf.Max(1f, ch.GetHealth());
                Mind.Save(owner);
            }
            ZNetScene.instance.Destroy(gameObject);
        }

        // Mode "leaving": walk AWAY from the owner overriding every goal until the timer ends.
        internal bool RunAway(float dt)
        {
            // Returning false lets LeavingAIPatch fall through to the normal UpdateAI.
            if (!IsLeaving || !ai) return false;
            Player owner = Owner;
            // Horizontal direction from the owner to the companion; falls back to facing forward
            // when there is no owner or they are within 0.1 units horizontally.
            Vector3 away = owner ? transform.position - owner.transform.position : transform.forward;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = transform.forward;
            ai.MoveTowards(away.normalized, true);
            return true;
        }

        // ---- Interactable ----
        public bool Interact(Humanoid user, bool hold, bool alt) => false;
        /// <summary>
        /// Both Interactable members decline, so interacting or using an item on the companion has
        /// no effect.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        internal string HoverLine()
        {
            // Wrapped in a color tag; HoverPatch localizes the text before appending it, and
            // non-allies return an empty string so their hover text is unchanged.
            if (IsAlly) return "\n<color=#c98>" + L.T("hover_busy") + "</color>";
            return "";
        }
    }

    // Death hook (see Ally.OnDied).
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class AllyDeathPatch
    {
        /// <summary>
        /// As a prefix it runs before the game's own OnDeath.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            Ally a = __instance.GetComponent<Ally>();
            if (a) a.OnDied();
        }
    }

    // Ensure the Ally component on a companion right when its character exists (covers a
    // loaded-from-world instance that lacks one).
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class CharacterAwakePatch
    {
        private static void Postfix(Character __instance)
        {
            ZNetView v = __instance.GetComponent<ZNetView>();
            if (!v || !v.IsValid()) return;
            // Checking the leaving flag as well lets a companion reloaded mid-departure get the
            // component and finish its timer.
            if ((v.GetZDO().GetBool(Ally.KeyAlly, false) || v.GetZDO().GetBool(Ally.KeyLeaving, false))
                && !__instance.GetComponent<Ally>())
                __instance.gameObject.AddComponent<Ally>();
        }
    }

    // Hovering a busy companion: append the busy line to the character's hover text.
    [HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class HoverPatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            Ally a = __instance.GetComponent<Ally>();
            if (a) __result += Localization.instance.Localize(a.HoverLine());
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class LeavingAIPatch
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            Ally a = __instance.GetComponent<Ally>();
            // Returning false skips the original UpdateAI, and __result reports the update as
            // handled.
            if (a && a.RunAway(dt)) { __result = true; return false; } // skip normal AI while leaving
            return true;
        }
    }

    // Hitting your companion is a breach: it turns hostile. Only true player hits.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class AllyDamagePatch
    {
        /// <summary>
        /// Runs before the damage is applied; only a Player attacker counts, and the hit clears the
        /// ally flag, untames the creature and aggravates it.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            Ally a = __instance.GetComponent<Ally>();
            if (!a || !a.IsAlly || hit == null) return;
            Player attacker = hit.GetAttacker() as Player;
            if (!attacker) return;
            __instance.GetComponent<ZNetView>().GetZDO().Set(Ally.KeyAlly, false);
            __instance.SetTamed(false);
            BaseAI baseAi = __instance.GetBaseAI();
            if (baseAi) baseAi.SetAggravated(true, BaseAI.AggravatedReason.Damage);
        }
    }

    // Damage taken WHILE RIDING provokes the mount. Only hits from non-player attackers count.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class RiderHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Independent of AllyDamagePatch: applies only to the local player while riding, and
            // provokes only for non-player attackers.
            if (!Broom.Riding || hit == null || __instance != Player.m_localPlayer) return;
            Character attacker = hit.GetAttacker();
            if (attacker && !attacker.IsPlayer()) Mind.Provoke((Player)__instance, attacker);
        }
    }

    // Our own "mount" panel, re-applied after the vanilla pass: broom icon, health and
    // stamina bars, and the calm/nervous/exhausted name.
    [HarmonyPatch(typeof(Hud), "UpdateMount")]
    internal static class MountPanelPatch
    {
        private static Sprite icon;
        private static void Postfix(Hud __instance, Player player)
        {
            // A negative Mind.Stamina skips the override, leaving the vanilla panel as it was.
            if (!Broom.Riding || player != Player.m_localPlayer || Mind.Stamina < 0f) return;
            Hud h = __instance;
            h.m_mountPanel.SetActive(true);
            // The icon is cached in a static field and looked up only until a lookup succeeds.
            if (!icon)
            {
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Plugin.ItemName) : null;
                ItemDrop itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (itemDrop) icon = itemDrop.m_itemData.GetIcon();
            }
            if (icon) h.m_mountIcon.overrideSprite = icon;
            // The bars show the companion's health and stamina from the saved state
            float health = Mathf.Clamp01(Mind.Health / Mind.MaxHealth);
            h.m_mountHealthBarSlow.SetValue(health);
            h.m_mountHealthBarFast.SetValue(health);
            h.m_mountHealthText.text = Mathf.CeilToInt(Mind.Health).ToString();
            h.m_mountStaminaBar.SetValue(Mathf.Clamp01(Mind.Stamina / Plugin.KvStaminaMax.Value));
            h.m_mountStaminaText.text = Mathf.CeilToInt(Mind.Stamina).ToString();
            // name: calm | nervous | exhausted | current state
            string state = L.T(!Plugin.PersonalityOn.Value ? "st_calm"
                : (Mind.Diving || Mind.Warning || Mind.Nervous) ? "st_nervous"
                : Mind.Exhausted ? "st_exhausted"
                : Mind.State);
            h.m_mountNameText.text = Localization.instance.Localize("$enemy_kvastur") + " (" + state + ")";
        }
    }

    // The camera base offset while riding: HEAD height + a bit.
    [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
    internal static class CamBasePatch
    {
        private static void Postfix(Player player, ref Vector3 __result)
        {
            // The game expects an offset from the player's position, so position is subtracted
            // from the head point raised by 0.3.
            if (Broom.Riding && player == Player.m_localPlayer)
                __result = player.GetHeadPoint() + Vector3.up * 0.3f - player.transform.position;
        }
    }

    // Block attacking, blocking, jumping and dodging while riding.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class RidingControlsPatch
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool dodge)
        {
            if (!Broom.Riding || __instance != Player.m_localPlayer) return;
            // All eight action flags are forced false before the original SetControls runs; the
            // movement arguments are left untouched.
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = dodge = false;
        }
    }
}
