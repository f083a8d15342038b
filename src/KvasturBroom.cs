/*
 * Makes the broom companion speak and supplies the mod's two-language texts. When the local player
 * spawns, a Harmony postfix migrates saved keys and resumes the ride if the save's mounted flag is
 * "1". Falas binds an English entry and a Portuguese entry for each situation key. Its Say method
 * picks a language through L.IsPT, falls back to English, applies per-line and global cooldowns,
 * and shows one random |-separated option in a chat bubble. L keeps a key-to-pair table for
 * interface texts, formats them with the invariant culture, and Check logs entries that lack
 * either language. Bind must run before Say can speak, because On stays null until then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VassouraKvastur
{
    // ------------------------------------------------------------------------
    // What the Kvastur says (floating bubble above her)
    // ------------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class ResumeOnSpawnPatch
    {
        /// <summary>
        /// Runs after the game's own spawn handling. OnSpawned also fires for player objects that
        /// are not this machine's, so the early return ties ride state to the local player only.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // the save uses the english key: bring saves from old beta builds (Portuguese keys) over
            Mind.MigrateKeys(__instance);
            // Only the exact string "1" resumes the ride. A missing key or any other stored value
            // leaves the player on foot.
            if (__instance.m_customData.TryGetValue(Broom.MountedKey, out string mounted) && mounted == "1")
                Broom.Resume(__instance);
        }
    }

    /// <summary>
    /// Holds the situation keys, their configurable lines, and the bubble that speaks them.
    /// </summary>
    internal static class Falas
    {
        // the keys say WHEN she speaks. Everything she says is in English; translations
        // go in as extra lines (see below).
        internal const string Recusa = "Refuse";
        /// <summary>
        /// Add uses these string values as entry names in both config sections, and Say looks them
        /// up. Callers must pass these constants, because a key with no bound entry makes Say
        /// return false.
        /// </summary>
        internal const string Emburrada = "Sulking";
        internal const string Insistindo = "Insisting";
        internal const string MuitoPeso = "TooHeavy";
        internal const string PesoAbsurdo = "WayTooHeavy";
        internal const string Cansada = "Tired";
        internal const string Irritada = "Irritated";
        internal const string Chuva = "Rain";
        internal const string Seco = "DryLand";
        internal const string Combate = "BeforeCombat";
        internal const string Rara = "Rare";
        internal const string SemClima = "NotInTheMood";
        internal const string Cansaco = "TiredOfYou";
        internal const string Calma = "CalmFlight";
        internal const string SemEitr = "NoEitrNervous";
        internal const string Calor = "Ashlands";
        internal const string Metal = "Metal";
        internal const string Ferida = "Wounded";
        internal const string Forcando = "Forcing";
        internal const string AvisoLargar = "DropWarning";
        internal const string Distraida = "Distracted";
        internal const string Ignorando = "NotWorthIt";

        /// <summary>
        /// Master switch. Say stays silent while this is null, before Bind has run, or while it is
        /// false.
        /// </summary>
        internal static ConfigEntry<bool> On;

        // one entry per situation: separate lines with | (she picks one at random).
        // The "Lines PT-BR" entries are the same situations in Portuguese: she uses them when
        // the game is in Portuguese (leave one empty to use the English version).
        private static readonly Dictionary<string, ConfigEntry<string>> en = new Dictionary<string, ConfigEntry<string>>();
        /// <summary>
        /// Mirrors en key for key. Say checks it first, and only when the game is in Portuguese.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> pt = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Must run before any Say call. It sets On and fills en and pt. Binding the same key twice
        /// only replaces the dictionary slot.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            On = Plugin.B(cfg, "Lines", "Enabled", true,
                "The Kvastur talks in the situations below, in a bubble above her head. Each entry " +
                "can hold several lines separated by | (she picks one at random).",
                "A Kvastur fala nas situações abaixo, num balão em cima da cabeça. Cada entrada pode ter " +
                "várias frases separadas por | (ela sorteia uma).");
            Add(cfg, Recusa, "Don't even think about it.", "Nem pense nisso.", "When she refuses to fly (patience almost at zero).", "Quando ela se recusa a voar (paciência quase zerada).");
            Add(cfg, Emburrada, "I need to put a few things back in place.", "Preciso colocar algumas coisas no lugar.", "When you insist and she gets sulky and goes off to sweep.", "Quando você insiste e ela fica emburrada e vai varrer.");
            Add(cfg, Insistindo, "You're still here, messing up my path?", "Você continua aqui, sujando meu caminho?", "When you keep insisting while she is sulking.", "Quando você continua insistindo enquanto ela está emburrada.");
            Add(cfg, SemClima, "Today I just want to stay home!", "Hoje só quero ficar em casa!", "When she just doesn't feel like flying (random roll) and sweeps the air.", "Quando ela simplesmente não quer voar (sorteio) e fica varrendo o ar.");
            Add(cfg, Cansaco, "You again?", "Você de novo?", "When mounting with low patience (she flies slower).", "Ao montar com a paciência baixa (ela voa mais devagar).");
            // Holds two options separated by |. Say splits on | and picks each with equal chance.
            Add(cfg, MuitoPeso, "I'm a broom, not a cart.|Better empty your pockets if you want to ride.", "Eu sou uma vassoura, não um carrinho.|Melhor esvaziar os bolsos se quiser montar.", "Heavy inventory: she flies slower and tires faster.", "Inventário pesado: ela voa mais devagar e cansa mais.");
            Add(cfg, PesoAbsurdo, "What you need is a Megingjord, not me.", "Você precisa é de um Megingjord, não de mim.", "Inventory over your carry capacity: she won't take off.", "Inventário acima da sua capacidade de carga: ela não decola.");
            Add(cfg, Cansada, "I'm starting to miss the ground.", "Estou começando a sentir saudade do chão.", "When her stamina drops below a quarter.", "Quando o fôlego dela cai abaixo de um quarto.");
            Add(cfg, Irritada, "Don't test my patience.", "Não teste minha paciência.", "When her patience drops below 40.", "Quando a paciência cai abaixo de 40.");
            Add(cfg, Forcando, "Everyone has a limit.", "Todo mundo tem um limite.", "When you push her (accelerate or climb) while she is exhausted.", "Quando você força (acelera ou sobe) com ela exausta.");
            Add(cfg, AvisoLargar, "If you fall, I'm not sweeping you up with a dustpan.|Don't make me sweep you out of here.", "Se cair, eu não vou te juntar com a pá.|Não me faça varrer você daqui.", "When she starts thrashing, a few seconds before dropping you.", "Quando ela começa a se debater, alguns segundos antes de te largar.");
            Add(cfg, Chuva, "Listen... the sky is sweeping itself.|This rain makes me homesick.", "Escuta... é o céu varrendo a si mesmo.|Essa chuva me dá saudades de casa.", "When it rains while you fly (when you mount in the rain, and again every few minutes of rain). In the rain she flies faster, uses less stamina and loses no patience.", "Quando chove com você voando (ao montar na chuva e de novo a cada alguns minutos de chuva). Na chuva ela voa mais rápido, gasta menos fôlego e não perde paciência.");
            Add(cfg, Ferida, "I'm broken.", "Estou quebrada.", "When you try to mount her while she is wounded (the only thing she says until she heals).", "Quando você tenta montar com ela ferida (a única coisa que ela diz até se curar).");
            Add(cfg, Metal, "I think you'd better carry that some other way.", "Acho melhor você levar isso de outra forma.", "When you try to fly with metal (anything that can't go through a portal), or pick it up in the air.", "Quando você tenta voar com metal (nada que não passe no portal), ou pega no ar.");
            Add(cfg, Calor, "Too hot.|Did you forget I'm made of straw and wood?", "Quente demais.|Esqueceu que sou feita de palha e madeira?", "Over the Ashlands, or when you try to take off there (she is afraid of the heat).", "Sobre as Cinzas, ou quando você tenta decolar lá (ela tem medo do calor).");
            Add(cfg, Distraida, "This calls for a cleanup.", "Isso pede uma limpeza.", "When she spots an enemy and gets distracted, pulling toward it.", "Quando ela vê um inimigo e se distrai, puxando para ele.");
            Add(cfg, Ignorando, "I prefer problems that fit in a dustpan.", "Eu prefiro problemas que caibam numa pá.", "When the distraction passes and she lets the enemy go.", "Quando a distração passa e ela deixa o inimigo para lá.");
            Add(cfg, Combate, "I'll sweep you off the map.|I'll sort this out in a single sweep.", "Vou te varrer do mapa.|Eu resolvo isso numa varrida só.", "When she jumps off to fight.", "Quando ela pula para lutar.");
            Add(cfg, Rara, "I miss the days when I just swept.", "Sinto falta de quando eu só varria.", "Rare line, every now and then, while flying.", "Fala rara, de vez em quando, voando.");
            Add(cfg, SemEitr, "I need some time to recover.", "Preciso de um tempo pra me recuperar.", "When she is out of stamina and you are out of eitr (she gets nervous and may drop you).", "Quando ela está sem fôlego e você sem eitr (ela fica nervosa e pode te largar).");
            // Holds four options, so each relaxed line has a 1 in 4 chance whenever Calma is
            // allowed to speak.
            Add(cfg, Calma, "Everything looks cleaner up here.|Relax, I know the way.|Flying is almost as good as sweeping.|The wind is on my side today.", "Aqui de cima tudo parece mais limpo.|Pode relaxar, eu conheço o caminho.|Voar é quase tão bom quanto varrer.|O vento hoje está do meu lado.", "Relaxed lines when the flight is going smoothly (calm, with stamina, no enemy nearby).", "Frases tranquilas quando ela está voando de boa (calma, com fôlego, sem inimigo por perto).");
        }

        // the base line stays English; the Portuguese options are extra entries with a
        // "Lines PT-BR" section, used when the player's game is set to Portuguese-BR
        private static void Add(ConfigFile cfg, string key, string defEn, string defPt, string descEn, string descPt)
        {
            // Each situation gets one entry under the same key in both the "Lines" and "Lines
            // PT-BR" sections, kept in en and pt so Say can switch between them.
            en[key] = Plugin.B(cfg, "Lines", key, defEn, descEn, descPt);
            pt[key] = Plugin.B(cfg, "Lines PT-BR", key, defPt, descEn + " Portuguese version of the line.", descPt + " Versão em português da fala.");
        }

        /// <summary>
        /// Stores, per situation key, the Time.time of its last accepted line. Each key's cooldown
        /// is measured from this value.
        /// </summary>
        private static readonly Dictionary<string, float> lastSaid = new Dictionary<string, float>();
        /// <summary>
        /// Starts far in the past so the 4 s gap between any two lines cannot block the very first
        /// line after loading, when Time.time is near zero.
        /// </summary>
        private static float lastAny = -99f;

        // says the line above her (npc bubble: localised name, text, 5 s).
        // Cooldown per line, and a gap between any two lines so they never pile up.
        internal static bool Say(GameObject who, string key, float cooldown = 60f, float height = 2.4f)
        {
            // Returns false without speaking when lines are disabled, the speaker object is
            // missing or destroyed, or the chat has not been created yet. Callers can use the
            // return value to know whether a bubble appeared.
            if (On == null || !On.Value || !who || Chat.instance == null) return false;
            // when broken she only has one line, and nothing else
            if (Mind.Wounded && key != Ferida) return false;
            // in Portuguese she uses the PT-BR lines, when there are any for the situation
            ConfigEntry<string> entry = null;
            // When the game is in Portuguese, the PT-BR entry is tried first. If that entry is
            // empty, the next line falls back to the English one, so clearing a Portuguese value
            // restores the English text.
            if (L.IsPT) pt.TryGetValue(key, out entry);
            if (entry == null || string.IsNullOrEmpty(entry.Value)) en.TryGetValue(key, out entry);
            // Both entries being empty or unbound means the situation is silenced, and no cooldown
            // is recorded.
            if (entry == null || string.IsNullOrEmpty(entry.Value)) return false;
            // Example with the default cooldown of 60: a key spoken at Time.time 100 is refused
            // until 160. Callers can pass a shorter or longer cooldown per call.
            if (lastSaid.TryGetValue(key, out float at) && Time.time - at < cooldown) return false;
            // This applies across all keys. If Cansada speaks at 100, any other line is refused
            // until 104, even if its own cooldown has expired.
            if (Time.time - lastAny < 4f) return false;
            // Both timestamps are set before an option is drawn. An option that trims to empty
            // therefore still starts the cooldowns.
            lastSaid[key] = Time.time;
            lastAny = Time.time;
            string[] opcoes = entry.Value.Split('|');
            // Random.Range with int bounds excludes the upper bound. With "a|b" it returns 0 or 1,
            // and Trim removes spaces around the |.
            string frase = opcoes[UnityEngine.Random.Range(0, opcoes.Length)].Trim();
            // Catches empty options such as the middle one in "a||b" or a trailing |.
            if (frase.Length == 0) return false;
            // Places the bubble height units above the speaker's position. The speaker name comes
            // from the $enemy_kvastur localisation token.
            Chat.instance.SetNpcText(who, Vector3.up * height, 30f, 5f,
                Localization.instance.Localize("$enemy_kvastur"), frase, false);
            return true;
        }
    }

    // ------------------------------------------------------------------------
    // Languages: English is always shown; Portuguese Brazil is used when the
    // game is set to Portuguese-BR.
    // ------------------------------------------------------------------------

    internal static class L
    {
        // key -> english, português
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "hover_busy", new[] { "Busy", "Ocupada" } },
            { "st_calm", new[] { "Calm", "Calma" } },
            { "st_impatient", new[] { "Impatient", "Impaciente" } },
            { "st_exhausted", new[] { "Exhausted", "Exausta" } },
            { "st_nervous", new[] { "Nervous", "Nervosa" } },
            { "describe", new[] { "patience {0:0}/100, stamina {1:0}/{2:0}, health {3:0}, mood {4}",
                                  "paciência {0:0}/100, fôlego {1:0}/{2:0}, vida {3:0}, humor {4}" } },
            { "describe_sulk", new[] { ", sulking for {0} s", ", emburrada por {0} s" } },
            { "describe_nomood", new[] { ", not in the mood for {0} s", ", sem clima por {0} s" } },
            { "describe_mounted", new[] { ", mounted", ", montada" } },
            { "c_pose_saved", new[] { "Pose saved: {0}", "Pose guardada: {0}" } },
            { "c_poses", new[] { "Poses: {0}", "Poses: {0}" } },
            { "c_pose_missing", new[] { "Pose {0} not found.", "Não achei a pose {0}." } },
            { "c_pose_loaded", new[] { "Loaded {0} ({1} settings).", "Carreguei {0} ({1} ajustes)." } },
            { "h_save", new[] { "name: saves the current broom pose (hands, body, legs...) under that name",
                                "nome: guarda a pose atual da vassoura (mãos, corpo, pernas...) com esse nome" } },
            { "h_load", new[] { "name: goes back to a saved pose (no name: lists the saved ones)",
                                "nome: volta para uma pose guardada (sem nome: lista as guardadas)" } },
            { "h_state", new[] { "shows the Kvastur's patience, stamina, health and mood",
                                 "mostra a paciência, o fôlego, a vida e o humor da Kvastur" } },
            { "h_calm", new[] { "makes the Kvastur calm and rested (full patience and stamina, no sulking), for testing",
                                "deixa a Kvastur calma e descansada (paciência e fôlego cheios, sem birra) para testar" } },
            { "t_header", new[] { "Kvastur tuning — ↑↓ select · ←→ change · Shift fine · R default · {0} close",
                                  "Ajuste da Kvastur — ↑↓ escolhe · ←→ muda · Shift fino · R padrão · {0} fecha" } },
            { "t_saved", new[] { "Saved to the cfg instantly.", "Grava no cfg na hora." } },
            { "t_mount", new[] { "Mount the broom to see the changes.", "Monte na vassoura para ver as mudanças." } },
            { "t_rider_h", new[] { "Rider: height on the broom (broom up/down)", "Personagem: altura na vassoura (vassoura sobe/desce)" } },
            { "t_rider_z", new[] { "Rider: forward/back on the broom", "Personagem: frente/trás na vassoura" } },
            { "t_rider_x", new[] { "Rider: sideways on the broom", "Personagem: lado na vassoura" } },
            { "t_lean", new[] { "Body: forward lean", "Corpo: inclinação para a frente" } },
            { "t_lean_side", new[] { "Body: side lean", "Corpo: inclinação para o lado" } },
            { "t_lean_twist", new[] { "Body: torso twist", "Corpo: giro do tronco" } },
            { "t_leg_hip", new[] { "Legs: raise thighs", "Pernas: levantar coxas" } },
            { "t_leg_in", new[] { "Legs: knees inward", "Pernas: joelhos para dentro" } },
            { "t_leg_spread", new[] { "Legs: rotate thighs", "Pernas: girar coxas" } },
            { "t_leg_knee", new[] { "Legs: bend knees", "Pernas: dobrar joelhos" } },
            { "t_leg_foot", new[] { "Legs: toe tips", "Pernas: ponta dos pés" } },
            { "t_elbow_r", new[] { "Right arm: elbow", "Braço direito: cotovelo" } },
            { "t_elbow_l", new[] { "Left arm: elbow", "Braço esquerdo: cotovelo" } },
            { "t_hr_z", new[] { "Right hand: forward/back on the shaft", "Mão direita: frente/trás no cabo" } },
            { "t_hr_y", new[] { "Right hand: height", "Mão direita: altura" } },
            { "t_hr_x", new[] { "Right hand: sideways", "Mão direita: lado" } },
            { "t_hr_roll", new[] { "Right hand: roll around the shaft", "Mão direita: giro em volta do cabo" } },
            { "t_hr_rx", new[] { "Right hand: bend up/down", "Mão direita: dobrar para cima/baixo" } },
            { "t_hr_ry", new[] { "Right hand: turn in/out", "Mão direita: virar para dentro/fora" } },
            { "t_hr_rz", new[] { "Right hand: twist around the arm", "Mão direita: girar em volta do braço" } },
            { "t_hl_z", new[] { "Left hand: forward/back on the shaft", "Mão esquerda: frente/trás no cabo" } },
            { "t_hl_y", new[] { "Left hand: height", "Mão esquerda: altura" } },
            { "t_hl_x", new[] { "Left hand: sideways", "Mão esquerda: lado" } },
            { "t_hl_roll", new[] { "Left hand: roll around the shaft", "Mão esquerda: giro em volta do cabo" } },
            { "t_hl_rx", new[] { "Left hand: bend up/down", "Mão esquerda: dobrar para cima/baixo" } },
            { "t_hl_ry", new[] { "Left hand: turn in/out", "Mão esquerda: virar para dentro/fora" } },
            { "t_hl_rz", new[] { "Left hand: twist around the arm", "Mão esquerda: girar em volta do braço" } },
            { "t_fingers", new[] { "Fingers: how much they close", "Dedos: quanto fecham" } },
            { "t_thumb", new[] { "Thumb: how much it closes", "Polegar: quanto fecha" } },
            { "t_cape_wind", new[] { "Cape: flight wind", "Capa: vento do voo" } },
            { "t_cape_flutter", new[] { "Cape: wind gusts", "Capa: rajadas do vento" } },
            { "t_pitch", new[] { "Broom: tip raised", "Vassoura: ponta levantada" } },
        };

        /// <summary>
        /// Evaluated on every access rather than cached, so changing the game language takes effect
        /// on the next line or text.
        /// </summary>
        internal static bool IsPT
        {
            get
            {
                string lang = null;
                // An exception from the localisation call is swallowed, leaving lang null so the
                // stored preference is used instead.
                try { if (Localization.instance != null) lang = Localization.instance.GetSelectedLanguage(); } catch { }
                if (string.IsNullOrEmpty(lang)) lang = PlayerPrefs.GetString("language", "English");
                // Only this exact name turns on Portuguese. Every other language, including other
                // Portuguese variants, gets English.
                return lang == "Portuguese_Brazilian";
            }
        }

        internal static string T(string key, params object[] args)
        {
            // An unknown key comes back as the key itself, so a typo shows on screen instead of
            // throwing.
            if (!Texts.TryGetValue(key, out string[] v)) return key;
            // Index 0 is English and index 1 is Portuguese. An empty Portuguese text falls back to
            // English.
            string s = IsPT && !string.IsNullOrEmpty(v[1]) ? v[1] : v[0];
            // With no arguments, the text is returned unformatted and any braces stay literal.
            // With arguments, the invariant culture keeps decimal points fixed. For example,
            // T("describe", 55.4f, 80f, 100f, 200f, "Calm") gives "patience 55/100, stamina
            // 80/100, health 200, mood Calm", with {0:0} rounding to whole numbers.
            return args == null || args.Length == 0 ? s : string.Format(CultureInfo.InvariantCulture, s, args);
        }

        internal static string En(string key) => Texts.TryGetValue(key, out string[] v) ? v[0] : key;
        /// <summary>
        /// Unlike T, this returns the Portuguese text even when it is empty, with no English
        /// fallback.
        /// </summary>
        internal static string Pt(string key) => Texts.TryGetValue(key, out string[] v) ? v[1] : key;

        // complains in the log if some line has no translation
        internal static void Check()
        {
            foreach (KeyValuePair<string, string[]> kv in Texts)
            {
                // Flags any entry that does not have exactly two texts, or has an empty one,
                // naming its key in the warning. It only logs and changes nothing, so T's
                // fallbacks still apply at runtime.
                if (kv.Value.Length != 2 || string.IsNullOrEmpty(kv.Value[0]) || string.IsNullOrEmpty(kv.Value[1]))
                    Plugin.Log.LogWarning("Missing translation for text " + kv.Key);
            }
        }
    }
}
