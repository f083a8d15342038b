/*
 * The broom's mind. Her state (patience, stamina, health and the sulk and off-day timers) belongs
 * to the bond with the player: it is kept in the player's custom data under English keys and
 * loaded once per player. CanMount and OnMount decide and start a ride; Steer, TurnBias and Tick
 * run in every flight frame (speed, stamina, eitr, patience, weather, biomes, enemies, whims);
 * Provoke answers a hit on the rider; Rest and SyncItem run while she is stored. Each behaviour of
 * the personality sits behind PersonalityOn and its own trait switch. Random rolls go through
 * UnityEngine.Random.
 */
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace VassouraKvastur
{
    internal static class Mind
    {
        // chaves em inglês; as das betas antigas eram em português e são trazidas por MigrateKeys
        private const string KPatience = "kvasturbroom_patience", KStamina = "kvasturbroom_stamina", KHealth = "kvasturbroom_health",
            KSulk = "kvasturbroom_sulk_until", KNoMood = "kvasturbroom_nomood_until";
        private static readonly string[,] OldKeys =
        {
            { "vassoura_paciencia", KPatience }, { "vassoura_folego", KStamina }, { "vassoura_vida", KHealth },
            { "vassoura_emburrada", KSulk }, { "vassoura_semclima", KNoMood }, { "vassoura_montada", Broom.MountedKey },
        };

        /// <summary>
        /// The player whose state is loaded. A different (or respawned) player object loads again.
        /// </summary>
        private static Player loadedFor;
        private static float patience = 100f, stamina, health;
        /// <summary>
        /// Network times until which she sulks or isn't in the mood, and of the last refusal.
        /// </summary>
        private static double sulkUntil, noMoodUntil, refusedAt = -999.0;
        private static float temper = 1f, restSince, ashT, nervousT, warnT, checkT, whimT, moodT, calmT, saveT, targetUntil;
        /// <summary>
        /// The item durability written by the last sync; negative while the item is not held.
        /// </summary>
        private static float syncedDurability = -1f;
        private static bool exhausted, warnLeaves, wasWet;
        private static Character target, foe; // o inimigo que a distrai / quem bateu no cavaleiro

        internal static float Health { get => health; set => health = Mathf.Clamp(value, 0f, MaxHealth); }
        internal static float MaxHealth => Mathf.Max(1f, Plugin.MaxHealthCfg.Value);
        internal static float Stamina => Plugin.KvStaminaOn.Value ? stamina : -1f;
        internal static string State { get; private set; } = "st_calm";
        internal static bool Nervous { get; private set; }
        internal static bool Exhausted => Plugin.KvStaminaOn.Value && exhausted;
        internal static bool Diving { get; private set; }
        internal static bool Warning { get; private set; }
        internal static bool Wounded => loadedFor != null && On(Plugin.TWounded) && health < Plugin.WoundedFraction.Value * MaxHealth;

        private static bool On(ConfigEntry<bool> trait) => Plugin.PersonalityOn.Value && trait.Value;
        private static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
        private static bool Wet() => On(Plugin.TRain) && EnvMan.instance && EnvMan.instance.IsWet();
        private static float WetFactor() => Wet() ? Plugin.RainMoodFactor.Value : 1f;
        private static Heightmap.Biome Biome(Player p) => Heightmap.FindBiome(p.transform.position);
        private static bool Heavy(Player p) => On(Plugin.TWeight) && p.GetInventory().GetTotalWeight() > Plugin.HeavyFraction.Value * p.GetMaxCarryWeight();

        private static double Read(Player p, string key, double def) =>
            p.m_customData.TryGetValue(key, out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : def;
        private static string Str(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        internal static void EnsureLoaded(Player p)
        {
            if (!p || p == loadedFor) return;
            loadedFor = p;
            patience = (float)Read(p, KPatience, 100.0);
            stamina = (float)Read(p, KStamina, Plugin.KvStaminaMax.Value);
            Health = (float)Read(p, KHealth, MaxHealth);
            sulkUntil = Read(p, KSulk, 0.0);
            noMoodUntil = Read(p, KNoMood, 0.0);
            syncedDurability = -1f;
        }

        internal static void Save(Player p)
        {
            if (!p || p != loadedFor) return;
            p.m_customData[KPatience] = Str(patience);
            p.m_customData[KStamina] = Str(stamina);
            p.m_customData[KHealth] = Str(health);
            p.m_customData[KSulk] = Str(sulkUntil);
            p.m_customData[KNoMood] = Str(noMoodUntil);
        }

        // saves das betas antigas: chaves em português e o item com o nome antigo
        internal static void MigrateKeys(Player p)
        {
            for (int i = 0; i < OldKeys.GetLength(0); i++)
            {
                if (!p.m_customData.TryGetValue(OldKeys[i, 0], out string v)) continue;
                if (!p.m_customData.ContainsKey(OldKeys[i, 1])) p.m_customData[OldKeys[i, 1]] = v;
                p.m_customData.Remove(OldKeys[i, 0]);
            }
            // the old item becomes the current broom; its durability follows her saved health
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Plugin.ItemName) : null;
            if (!prefab) return;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (item.m_dropPrefab && item.m_dropPrefab.name == Plugin.OldItemName)
                {
                    item.m_dropPrefab = prefab;
                    item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                }
        }

        // shows the ground sweep on every client until the given number of seconds from now
        private static void Sweep(Player p, float seconds) => p.GetComponent<ZNetView>()?.GetZDO()?.Set(BroomVisual.SweepKey, (float)(Now + seconds));

        /// <summary>
        /// The refusals, in order: wounded, Ashlands, over capacity, metal, sulking, off day, out of
        /// patience (a first refusal, then a minute of sulking if you insist), and a new off-day roll.
        /// </summary>
        internal static bool CanMount(Player p)
        {
            EnsureLoaded(p);
            if (!Plugin.PersonalityOn.Value) return true;
            GameObject me = p.gameObject;
            double now = Now;
            if (Wounded) { Falas.Say(me, Falas.Ferida, 10f); return false; }
            if (On(Plugin.TAshlands) && Biome(p) == Heightmap.Biome.AshLands) { Falas.Say(me, Falas.Calor, 10f); return false; }
            Inventory inv = p.GetInventory();
            if (On(Plugin.TWeight) && inv.GetTotalWeight() > p.GetMaxCarryWeight()) { Falas.Say(me, Falas.PesoAbsurdo, 10f); return false; }
            if (On(Plugin.TMetal) && !inv.IsTeleportable()) { Falas.Say(me, Falas.Metal, 10f); return false; }
            if (now < sulkUntil) { Falas.Say(me, Falas.Insistindo, 15f); return false; }
            if (now < noMoodUntil) { Falas.Say(me, Falas.SemClima, 10f); return false; }
            if (On(Plugin.TRefuse) && patience < 5f)
            {
                if (now - refusedAt < 30.0)
                {
                    sulkUntil = now + 60.0;
                    Sweep(p, 60f);
                    Falas.Say(me, Falas.Emburrada, 0f);
                    Save(p);
                }
                else { refusedAt = now; Falas.Say(me, Falas.Recusa, 10f); }
                return false;
            }
            if (On(Plugin.TOffDays) && UnityEngine.Random.value < Plugin.NoMoodChance.Value * WetFactor())
            {
                noMoodUntil = now + 20.0;
                Sweep(p, 5f);
                Falas.Say(me, Falas.SemClima, 0f);
                Save(p);
                return false;
            }
            return true;
        }

        // each flight rolls a temper and starts with a clean slate
        internal static void OnMount()
        {
            temper = On(Plugin.TTemper) ? UnityEngine.Random.Range(Plugin.TemperMin.Value, Plugin.TemperMax.Value) : 1f;
            Diving = Warning = Nervous = false;
            target = foe = null;
            ashT = nervousT = checkT = whimT = moodT = calmT = 0f;
            UpdateState();
            Player p = loadedFor;
            if (!p || !Plugin.PersonalityOn.Value) return;
            if (patience < 35f) Falas.Say(p.gameObject, Falas.Cansaco);
            else if (Wet()) Falas.Say(p.gameObject, Falas.Chuva, 180f);
            else if (Heavy(p)) Falas.Say(p.gameObject, Falas.MuitoPeso, 180f);
        }

        private static void UpdateState() => State = patience >= 40f ? "st_calm" : "st_impatient";

        internal static void Steer(Player p, ref float target, ref float vert, bool busy)
        {
            if (busy) return;
            if (On(Plugin.TSlow)) target *= Mathf.Lerp(Plugin.MoodSlowMin.Value, 1f, patience / 50f);
            if (Heavy(p)) target *= Plugin.HeavySpeed.Value;
            if (Wet()) target *= Plugin.RainSpeed.Value;
            if (Exhausted) target = Mathf.Clamp(target, -Plugin.ExhaustedSpeed.Value, Plugin.ExhaustedSpeed.Value);
        }

        // distracted, she pulls toward the enemy
        internal static float TurnBias(float yawRate, float turn, float heading, Vector3 pos)
        {
            if (!target) return yawRate;
            Vector3 to = target.transform.position - pos;
            float bearing = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            return yawRate + Mathf.Clamp(Mathf.DeltaAngle(heading, bearing) * 2f, -turn, turn) * 0.6f;
        }

        private static Character Nearest(Player p, out float dist)
        {
            Character best = null;
            dist = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;
                float d = Vector3.Distance(c.transform.position, p.transform.position);
                if (d < dist) { dist = d; best = c; }
            }
            return best;
        }

        // saddle rule: rate + (1 - fraction) × rate per second, after 1 s without spending
        private static void Regen(float rate, float dt)
        {
            float max = Plugin.KvStaminaMax.Value;
            if ((restSince += dt) > 1f) stamina = Mathf.Min(max, stamina + (rate + (1f - stamina / max) * rate) * dt);
            if (stamina > 0.1f * max) exhausted = false;
        }

        internal static void Tick(Player p, float dt, float fwdSpeed, float vSpeed, float moveFwd, float vert, bool busy)
        {
            EnsureLoaded(p);
            if ((saveT += dt) >= 5f) { saveT = 0f; Save(p); }
            GameObject me = p.gameObject;
            bool wet = Wet(), heavy = Heavy(p);
            Heightmap.Biome biome = Biome(p);
            float speed = Mathf.Abs(fwdSpeed);
            bool boosting = speed > Plugin.Speed.Value + 0.5f, climbing = vert > 0.1f && vSpeed > 0.5f;

            // fôlego: correr gasta por metro (como a lox), subir gasta por segundo; no resto ela recupera
            float spent = 0f;
            if (Plugin.KvStaminaOn.Value)
            {
                if (boosting) spent += speed * dt * Plugin.KvStaminaMax.Value / Plugin.RangePerBar.Value * (1f - 0.5f * p.GetSkillFactor(Skills.SkillType.Ride));
                if (climbing) spent += Plugin.KvClimbDrain.Value * dt;
                if (heavy) spent *= Plugin.HeavyDrain.Value;
                if (wet) spent *= Plugin.RainDrain.Value;
                if (spent > 0f) { stamina = Mathf.Max(0f, stamina - spent); restSince = 0f; }
                else Regen(Plugin.KvHoverRegen.Value, dt);
                if (stamina <= 0f) exhausted = true;
            }

            // eitr keeps the spell going; without it she lands, and out of stamina too she gets nervous
            bool outOfEitr = false;
            if (Plugin.UseEitr.Value && !p.IsOnGround())
            {
                float rate = speed < 1f ? Plugin.EitrHover.Value : Plugin.EitrCruise.Value;
                if (boosting) rate += Plugin.EitrBoost.Value;
                if (climbing) rate += Plugin.EitrClimb.Value;
                if (Plugin.PersonalityOn.Value) rate *= Mathf.Lerp(Plugin.EitrMoodFed.Value, Plugin.EitrMoodCalm.Value, patience / 100f);
                if (Exhausted) rate *= Plugin.EitrExhausted.Value;
                float cost = rate * dt;
                outOfEitr = p.GetEitr() < cost;
                p.UseEitr(Mathf.Min(cost, p.GetEitr()));
                if (outOfEitr) Broom.Landing = true;
            }
            Nervous = outOfEitr && Exhausted && On(Plugin.TNervous);

            if (Warning && (warnT -= dt) <= 0f)
            {
                Warning = false;
                if (warnLeaves) Release(p, false); else Broom.Stop(p); // ela larga o cavaleiro
                return;
            }
            float height = p.transform.position.y - (ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p.transform.position) : 0f);
            if (Diving)
            {
                if (!foe || foe.IsDead()) Diving = false;
                else if (p.IsOnGround() || height < 2f) { Release(p, true); return; }
            }
            if (!Plugin.PersonalityOn.Value) return;

            // paciência: o esforço cansa mais que o tempo; na chuva ela não perde
            float loss = wet ? 0f : Plugin.MoodRideDrain.Value * dt + Plugin.MoodPerStamina.Value * spent + (heavy ? Plugin.HeavyMoodDrain.Value * dt : 0f);
            if (Exhausted && (moveFwd > 0.1f || vert > 0.1f)) { loss += Plugin.MoodAbuseDrain.Value * dt; Falas.Say(me, Falas.Forcando, 30f); }
            if (Nervous)
            {
                loss += Plugin.NervousMoodDrain.Value * dt;
                Falas.Say(me, Falas.SemEitr);
                if ((nervousT += dt) >= Plugin.NervousCheck.Value)
                {
                    nervousT = 0f;
                    if (!Warning && UnityEngine.Random.value < Plugin.NervousDropChance.Value) StartWarning(me, false);
                }
            }
            if (On(Plugin.TAshlands) && biome == Heightmap.Biome.AshLands)
            {
                loss += Plugin.AshPatienceLoss.Value * dt;
                Falas.Say(me, Falas.Calor, 20f);
                if ((ashT += dt) > Plugin.AshSeconds.Value) Broom.Landing = true;
            }
            else ashT = 0f;
            patience = Mathf.Clamp(patience - loss * temper, 0f, 100f);

            if (On(Plugin.TMetal) && !p.GetInventory().IsTeleportable() && !Broom.Landing) { Broom.Landing = true; Falas.Say(me, Falas.Metal, 10f); }
            if (Plugin.KvStaminaOn.Value && stamina < 0.25f * Plugin.KvStaminaMax.Value) Falas.Say(me, Falas.Cansada, 120f);
            if (patience < 40f) Falas.Say(me, Falas.Irritada, 120f);
            if (wet) Falas.Say(me, Falas.Chuva, 180f);
            else if (wasWet) Falas.Say(me, Falas.Seco);
            wasWet = wet;
            if (heavy) Falas.Say(me, Falas.MuitoPeso, 180f);
            if ((moodT += dt) >= Plugin.MoodCheck.Value) { moodT = 0f; UpdateState(); }
            if (target && (target.IsDead() || Time.time > targetUntil)) { target = null; Falas.Say(me, Falas.Ignorando, 30f); }
            if (busy) return;

            // every half second: an enemy close and low may make her jump off, or distract her
            if ((checkT += dt) >= 0.5f)
            {
                checkT = 0f;
                float swamp = On(Plugin.TSwamp) && biome == Heightmap.Biome.Swamp ? Plugin.SwampFactor.Value : 1f;
                float eager = (2f - patience / 100f) * swamp;
                Character enemy = Nearest(p, out float dist);
                if (enemy && On(Plugin.TJump) && dist < Plugin.AttackRange.Value * swamp && height < 5f * swamp
                    && UnityEngine.Random.value < Plugin.AttackChance.Value * eager) { foe = enemy; Release(p, true); return; }
                if (enemy && !target && On(Plugin.TDistract) && dist < Plugin.DistractRange.Value * swamp
                    && UnityEngine.Random.value < Plugin.DistractChance.Value * eager)
                {
                    target = enemy;
                    targetUntil = Time.time + 4f;
                    Falas.Say(me, Falas.Distraida, 30f);
                }
            }
            // every 10 s: a whim, or giving up when out of patience
            if ((whimT += dt) >= 10f)
            {
                whimT = 0f;
                float chance = Plugin.WhimChance.Value * WetFactor() + Plugin.QuitChanceLow.Value * Mathf.Clamp01((35f - patience) / 35f);
                if (On(Plugin.TLeave) && !Warning && UnityEngine.Random.value < chance) StartWarning(me, true);
            }
            // every minute of a smooth flight: maybe a relaxed line, or the rare one
            if ((calmT += dt) >= 60f)
            {
                calmT = 0f;
                bool calm = patience >= 60f && !Exhausted && !Nervous && !target && !(Nearest(p, out float d) && d < Plugin.DistractRange.Value);
                if (calm && UnityEngine.Random.value < Plugin.CalmChance.Value) Falas.Say(me, Falas.Calma);
                else if (UnityEngine.Random.value < 0.05f) Falas.Say(me, Falas.Rara, 600f);
            }
        }

        private static void StartWarning(GameObject me, bool leaves)
        {
            Warning = true;
            warnT = Plugin.QuitWarning.Value;
            warnLeaves = leaves;
            Falas.Say(me, Falas.AvisoLargar, 0f);
        }

        // hit while riding: she dives, and near the ground jumps off to fight the attacker
        internal static void Provoke(Player p, Character attacker)
        {
            if (!On(Plugin.TFightBack) || Diving) return;
            EnsureLoaded(p);
            foe = attacker;
            Diving = true;
        }

        /// <summary>
        /// She leaves the broom as the Kvastur creature: the rider drops, the item leaves the
        /// inventory, and the creature is a tamed ally (to fight) or leaving (giving up on you).
        /// </summary>
        private static void Release(Player p, bool ally)
        {
            if (ally) Falas.Say(p.gameObject, Falas.Combate, 20f);
            Diving = Warning = false;
            target = foe = null;
            Broom.Stop(p);
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Kvastur") : null;
            ItemDrop.ItemData item = p.GetInventory().GetItem(Plugin.ItemToken);
            if (!prefab || item == null) return;
            p.GetInventory().RemoveItem(item);
            syncedDurability = -1f;
            if (!ally && !Plugin.LeaveKeepsState.Value) { patience = 100f; stamina = Plugin.KvStaminaMax.Value; }
            GameObject go = Object.Instantiate(prefab, p.transform.position + p.transform.forward * 1.5f, p.transform.rotation);
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.Set(Ally.KeyOwner, p.GetPlayerID());
            zdo.Set(ally ? Ally.KeyAlly : Ally.KeyLeaving, true);
            if (!ally) zdo.Set(Ally.KeyBorn, (float)Now);
            Character c = go.GetComponent<Character>();
            c.SetTamed(true);
            c.SetHealth(Mathf.Max(1f, health));
            if (!go.GetComponent<Ally>()) go.AddComponent<Ally>();
            Save(p);
        }

        internal static void Rest(Player p, float dt)
        {
            EnsureLoaded(p);
            patience = Mathf.Min(100f, patience + Plugin.MoodRestRegen.Value * dt);
            if (Plugin.KvStaminaOn.Value) Regen(Plugin.KvRestRegen.Value, dt);
            float heal = Plugin.HealthRegen.Value * dt;
            if (On(Plugin.TMistlands) && Biome(p) == Heightmap.Biome.Mistlands) heal *= Plugin.MistlandsRegen.Value;
            Health += heal;
            if ((saveT += dt) >= 5f) { saveT = 0f; Save(p); }
        }

        // her health and the item's durability are one value: whichever changed last wins
        internal static void SyncItem(Player p)
        {
            EnsureLoaded(p);
            ItemDrop.ItemData item = p.GetInventory().GetItem(Plugin.ItemToken);
            if (item == null) { syncedDurability = -1f; return; }
            if (syncedDurability >= 0f && Mathf.Abs(item.m_durability - syncedDurability) > 0.01f) Health = item.m_durability;
            item.m_durability = syncedDurability = health;
        }
    }
}
