/*
 * Sets up the broom mod. The Plugin class binds the mod's settings and exposes them as internal
 * static ConfigEntry fields. It applies all Harmony patches in the assembly, registers English and
 * Brazilian Portuguese names for the item, and creates the craftable broom once the game's prefabs
 * are available. Awake keeps a fixed order: every entry is bound while autosave is off, orphaned
 * keys are cleared, the file is saved once, and only then are patching and the item hook set up.
 * Once a local player exists, Update gives frame time to Mind.Rest while the broom isn't being
 * ridden, and calls Mind.SyncItem twice a second. ParseRecipe turns the recipe text into
 * requirement entries and falls back to the default recipe when nothing valid remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace VassouraKvastur
{
    /// <summary>
    /// The Id constant is also the Harmony instance id in Awake. The hard dependency makes BepInEx
    /// load Jotunn before this plugin and skip this plugin when Jotunn is absent.
    /// </summary>
    [BepInPlugin(Id, "Kvastur Broom", Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
       /// <summary>
       /// ItemName becomes the prefab name of the CustomItem built in AddItem. ItemToken is used as
       /// the item's display name, and the translation tables in Awake register that same key
       /// without the leading "$".
       /// </summary>
       public const string Id = "bridator.kvasturbroom", Version = "1.0.0", ItemName = "KvasturBroom", OldItemName = "VassouraKvastur", ItemToken = "$item_kvasturbroom";

               /// <summary>
               /// All these static entries stay null until Awake binds them, so code that reads
               /// them has to run after this plugin's Awake.
               /// </summary>
               internal static ConfigEntry<float> Speed, RunSpeed, VertSpeed, LandSpeed, Accel, BroomLength, MaxHealthCfg, ItemWeight;
               /// <summary>
               /// These vector entries are all bound with VB, like the other pose and cape
               /// settings, so they live in the separate visual file and not in the plugin's main
               /// config.
               /// </summary>
               internal static ConfigEntry<Vector3> BroomOffset, BroomRotation, RightHand, LeftHand, HandRotRight, HandRotLeft;
               /// <summary>
               /// Eitr costs, nervousness and patience-per-stamina rates, all bound with B into the
               /// main config under the "Kvastur" section.
               /// </summary>
               internal static ConfigEntry<float> NervousMoodDrain, NervousCheck, NervousDropChance, EitrMoodCalm, EitrMoodFed, EitrExhausted, EitrHover, EitrCruise, EitrBoost, EitrClimb, MoodPerStamina;
               /// <summary>
               /// This line mixes files. TemperMin, TemperMax and SwampFactor go to "Kvastur" and
               /// CalmChance goes to "Lines", all in the main config. The leg, torso-lean and elbow
               /// angles are visual entries bound with VB.
               /// </summary>
               internal static ConfigEntry<float> TemperMin, TemperMax, SwampFactor, CalmChance, LegKneesIn, LegHip, LegSpread, LegKnee, LegFoot, LeanSide, LeanTwist, ElbowRight, ElbowLeft;
               /// <summary>
               /// CalmTime and LeaveRunTime go to the main config. The hand rolls, broom pitch,
               /// torso lean and finger and thumb curls are visual entries.
               /// </summary>
               internal static ConfigEntry<float> CalmTime, LeaveRunTime, RollRight, RollLeft, BroomPitch, Lean, FingerCurl, ThumbCurl;
               internal static ConfigEntry<string> SitAnimation;
               /// <summary>
               /// Switches for flight control and for the broom's personality, own stamina and eitr
               /// cost, all bound into the main config.
               /// </summary>
               internal static ConfigEntry<bool> FollowCamera, PersonalityOn, KvStaminaOn, UseEitr, TriggersClimb, CameraClimb;
               /// <summary>
               /// RainMoodFactor and the health, Mistlands and Ashlands rates are in "Kvastur" and
               /// CameraDeadZone is in "Controller". CapeWind and CapeFlutter are visual entries.
               /// </summary>
               internal static ConfigEntry<float> RainMoodFactor, CameraDeadZone, CapeWind, CapeFlutter, WoundedFraction, HealthRegen, MistlandsRegen, AshPatienceLoss, AshSeconds;
               internal static ConfigEntry<bool> LeaveKeepsState, DeathWounds, DeathDropsRecipe;
               /// <summary>
               /// Sixteen per-trait toggles, each bound in the "Kvastur Traits" section.
               /// PersonalityOn is a separate switch bound earlier.
               /// </summary>
               internal static ConfigEntry<bool> TDistract, TJump, TFightBack, TLeave, TRefuse, TOffDays, TWeight, TRain, TSwamp, TNervous, TWounded, TMistlands, TAshlands, TTemper, TSlow, TMetal;
               /// <summary>
               /// The recipe settings are read only in AddItem, which runs a single time, so a
               /// change takes effect only after a restart.
               /// </summary>
               internal static ConfigEntry<string> RecipeItems, RecipeStation;
               internal static ConfigEntry<int> RecipeStationLevel;
               /// <summary>
               /// Assigned first thing in Awake. ParseRecipe writes its warnings through it, so it
               /// must be set before any recipe is parsed.
               /// </summary>
               internal static BepInEx.Logging.ManualLogSource Log;
               /// <summary>
               /// Chance of refusing to fly, the speed floor at zero patience, the load patience
               /// drain and the rain multipliers, all in "Kvastur".
               /// </summary>
               internal static ConfigEntry<float> NoMoodChance, MoodSlowMin, HeavyMoodDrain, RainSpeed, RainDrain;
               internal static ConfigEntry<float> HeavyFraction, HeavySpeed, HeavyDrain, DiveSpeed;
               /// <summary>
               /// Own stamina size, range per full bar, exhausted top speed and the mood check
               /// interval.
               /// </summary>
               internal static ConfigEntry<float> KvStaminaMax, RangePerBar, ExhaustedSpeed, MoodCheck;
               /// <summary>
               /// Per-second stamina and patience rates for climbing, riding, resting and forcing
               /// the exhausted broom.
               /// </summary>
               internal static ConfigEntry<float> KvClimbDrain, KvHoverRegen, KvRestRegen, MoodRideDrain, MoodAbuseDrain, MoodRestRegen;
               /// <summary>
               /// Ranges and chances for distraction, jumping off to fight, whims and giving up,
               /// plus the thrashing warning time before the drop.
               /// </summary>
               internal static ConfigEntry<float> DistractRange, DistractChance, AttackRange, AttackChance, WhimChance, QuitChanceLow, QuitWarning;
               /// <summary>
               /// ClimbAngle, Drag, VertAccel and both turn rates go to "Flight" in the main file.
               /// BankFactor, MaxBank and MaxPitch are visual entries bound with VB.
               /// </summary>
               internal static ConfigEntry<float> ClimbAngle, Drag, VertAccel, TurnRateSlow, TurnRateFast, BankFactor, MaxBank, MaxPitch;
               /// <summary>
               /// KeyboardShortcut entries. Each default is a single key with no modifier.
               /// </summary>
               internal static ConfigEntry<KeyboardShortcut> UpKey, DownKey, DismountKey;
       /// <summary>
       /// This is the bind default for Recipe.Ingredients and also the fallback in ParseRecipe. It
       /// must parse into at least one valid entry, because ParseRecipe calls itself with this
       /// string whenever its list comes out empty.
       /// </summary>
       const string DefaultRecipe = "Eitr:10, TrophyKvastur:1, Ectoplasm:5";
       /// <summary>
       /// Game time when the next item sync is due. It starts at zero, so the first Update that
       /// finds a local player syncs at once.
       /// </summary>
       float nextItemSync;

       /// <summary>
       /// Unity calls this every frame. It returns early until a local player exists, for example
       /// while on the main menu.
       /// </summary>
       void Update()
       {
          Player p = Player.m_localPlayer;
          // Unity's overloaded bool test treats both a null reference and a destroyed player
          // object as false.
          if (!p) return;
          // Time.deltaTime is passed so Mind.Rest gets the frame length, and its per-second rates
          // stay frame-rate independent. While riding, this call is skipped entirely.
          if (!Broom.Riding) Mind.Rest(p, Time.deltaTime); // a vassoura recupera paciência e vida quando guardada
          // Throttles the sync to at most once every 0.5 s. For example, with Time.time at 10.2
          // and nextItemSync at 10.0, the sync runs and the next one waits until after 10.7.
          if (Time.time > nextItemSync) { nextItemSync = Time.time + 0.5f; Mind.SyncItem(p); }
       }

      /// <summary>
      /// Binds one entry into the given file. The description is the English text, a newline, then
      /// the Portuguese text after a "[PT-BR] " tag. Because it is static and takes the file as a
      /// parameter, it can bind into any ConfigFile.
      /// </summary>
      internal static ConfigEntry<T> B<T>(ConfigFile cfg, string section, string key, T def, string en, string pt)
          => cfg.Bind(section, key, def, en + "\n[PT-BR] " + pt);

      /// <summary>
      /// Instance shorthand that binds into the plugin's own Config, the main settings file.
      /// </summary>
      ConfigEntry<T> B<T>(string section, string key, T def, string en, string pt)
          => B(Config, section, key, def, en, pt);

      // arquivo separado só para as opções visuais: não interfere no arquivo principal do Configuration Manager
      ConfigFile visCfg;
      /// <summary>
      /// Created lazily on first use, under BepInEx's cache folder with a fixed file name. The
      /// false argument skips saving on construction, and with SaveOnConfigSet off, setting a value
      /// does not write the file either.
      /// </summary>
      ConfigFile VisCfg => visCfg ?? (visCfg = new ConfigFile(Path.Combine(BepInEx.Paths.CachePath, "kvasturbroom-fixed.cfg"), false) { SaveOnConfigSet = false });

      /// <summary>
      /// Works like B but targets the visual file. Entries bound this way stay out of the plugin's
      /// main Config, so the orphan cleanup and the single Save in Awake never touch them.
      /// </summary>
      ConfigEntry<T> VB<T>(string section, string key, T def, string en, string pt)
          => B(VisCfg, section, key, def, en, pt);

      /// <summary>
      /// The order here matters. All binding happens while autosave is off, then orphaned keys are
      /// cleared and the file is saved once, and only after that are patches applied and item
      /// creation hooked to Jotunn.
      /// </summary>
      void Awake()
      {
         // Log is stored before any other step so later code, such as ParseRecipe, can already
         // write warnings.
         Log = Logger; L.Check();
         // SaveOnConfigSet fica desligado só até o fim do Awake, garantindo um único Save depois de todos os nomes e mensagens do cfg já existirem.
         bool autoSave = Config.SaveOnConfigSet;
         Config.SaveOnConfigSet = false;

               // The section "Recipe" and key "Ingredients" together form the config key. Renaming
               // either turns the user's existing line into an orphan, which the cleanup below
               // drops along with the user's value.
               RecipeItems = B("Recipe", "Ingredients", DefaultRecipe,
          "Broom ingredients and amounts, as Prefab:amount separated by commas (Eitr = refined eitr, Ectoplasm, TrophyKvastur = Kvastur trophy). Requires a game restart.",
          "Itens e quantidades da vassoura, no formato Prefab:quantidade separados por vírgula (Eitr = eitr refinado, Ectoplasm = ectoplasma, TrophyKvastur = troféu da Kvastur). Exige reiniciar o jogo.");
               // AddItem trims the station name but never validates it here, so whatever text is
               // configured is passed to Jotunn as the station.
               RecipeStation = B("Recipe", "Station", "piece_magetable",
          "Prefab of the crafting station: piece_magetable (Galdr Table), piece_workbench (Workbench), forge (Forge), piece_artisanstation (Artisan Table), blackforge (Black Forge). Requires a restart.",
          "Prefab da estação onde se fabrica: piece_magetable (Mesa Galdr), piece_workbench (Bancada), forge (Forja), piece_artisanstation (Mesa do Artesão), blackforge (Forja Negra). Exige reiniciar.");
               // No range check here. AddItem raises any value below 1 to 1 when it builds the
               // item.
               RecipeStationLevel = B("Recipe", "StationLevel", 1,
          "Minimum station level (1 = no upgrades). Requires a restart.",
          "Nível mínimo da estação (1 = sem melhorias). Exige reiniciar.");

               // From here on, each call only defines a key, a default and the bilingual help
               // text. Apart from the recipe entries and ItemWeight, this file never reads these
               // values back.
               PersonalityOn = B("Kvastur", "Personality", true,
          "Turns the personality on: patience, getting distracted by enemies, jumping off to fight, refusing and giving up on you. Off, she is just an obedient broom.",
          "Liga a personalidade: paciência, distração com inimigos, pular para lutar, recusar e desistir de você. Desligada, ela é só uma vassoura obediente.");
               KvStaminaOn = B("Kvastur", "BroomStamina", true,
          "Turns on the broom's own stamina (the bar on screen). Off, she flies without getting tired.",
          "Liga o fôlego próprio da vassoura (a barra na tela). Desligado, ela voa sem cansar.");
               // The value is a fraction of carry capacity. The help text's 180 kg is 0.6 of a 300
               // kg capacity.
               HeavyFraction = B("Kvastur", "HeavyLoad", 0.6f,
          "Fraction of your carry capacity above which she complains about the weight (0.6 = 180 kg without a belt). Above your full capacity, she won't take off.",
          "Fração da sua capacidade de carga a partir da qual ela reclama do peso (0,6 = 180 kg sem cinto). Acima da capacidade inteira, ela não decola.");
               HeavySpeed = B("Kvastur", "LoadedSpeed", 0.75f,
          "Speed multiplier when carrying a heavy load.",
          "Multiplicador de velocidade com peso.");
               HeavyDrain = B("Kvastur", "LoadedDrain", 1.5f,
          "Stamina drain multiplier when carrying a heavy load.",
          "Multiplicador do gasto de fôlego com peso.");

               UseEitr = B("Kvastur", "UsePlayerEitr", true,
          "Your eitr keeps the flight spell going (the game's normal eitr bar): a little while hovering, moderate while flying, more when boosting or climbing; none when landed. Without eitr she makes a controlled landing. Off: flying costs no eitr.",
          "Seu eitr mantém o encanto do voo (a barra de eitr normal do jogo): pouco pairando, moderado voando, mais acelerando ou subindo; pousado não gasta. Sem eitr ela faz um pouso controlado. Desligado: o voo não gasta eitr.");
               EitrMoodCalm = B("Kvastur", "EitrWhenCalm", 0.7f,
          "Eitr drain multiplier when her patience is full (calm, she cooperates).",
          "Multiplicador do gasto de eitr com a paciência dela cheia (calma, ela colabora).");
               EitrMoodFed = B("Kvastur", "EitrWhenFedUp", 1.6f,
          "Eitr drain multiplier when her patience is at zero (fed up, she resists). In between, it changes gradually.",
          "Multiplicador do gasto de eitr com a paciência zerada (farta, ela resiste). Entre os dois, muda aos poucos.");
               EitrExhausted = B("Kvastur", "EitrWhenExhausted", 3f,
          "Out of stamina, she keeps flying by burning your eitr this many times faster.",
          "Sem fôlego, ela segue voando queimando seu eitr este tanto mais rápido.");
               NervousMoodDrain = B("Kvastur", "NervousPatienceLoss", 2f,
          "Out of stamina and out of eitr she gets nervous: patience lost per second.",
          "Sem fôlego e sem eitr ela fica nervosa: paciência perdida por segundo.");
               NervousCheck = B("Kvastur", "SecondsBetweenDropChances", 10f,
          "While nervous, every this many seconds she may decide to drop you.",
          "Nervosa, a cada este tanto de segundos ela pode decidir largar você.");
               NervousDropChance = B("Kvastur", "NervousDropChance", 0.25f,
          "Chance per interval, while nervous, that she starts thrashing and drops you.",
          "Chance a cada intervalo, nervosa, de ela começar a se debater e largar você.");
               EitrHover = B("Kvastur", "EitrHovering", 0.3f,
          "Eitr per second while hovering.", "Eitr por segundo pairando.");
               EitrCruise = B("Kvastur", "EitrFlying", 0.8f,
          "Eitr per second while flying normally.", "Eitr por segundo voando normalmente.");
               EitrBoost = B("Kvastur", "EitrBoosting", 1.2f,
          "Extra eitr per second while boosting (Shift / run on the controller).",
          "Eitr extra por segundo acelerando (Shift/RT de velocidade).");
               EitrClimb = B("Kvastur", "EitrClimbing", 0.8f,
          "Extra eitr per second while climbing.", "Eitr extra por segundo subindo.");

               RangePerBar = B("Kvastur", "RangePerStaminaBar", 1680f,
          "Meters she flies on a full stamina bar, like the lox: a lox running on a full saddle (240 stamina, 1/s, 7 m/s) covers 1680 m. Riding skill cuts the cost up to half, as with the game's mounts. Hovering she recovers.",
          "Metros que ela voa com a barra de fôlego cheia, como o lox: um lox correndo com a sela cheia (240 de fôlego, 1/s, 7 m/s) faz 1.680 m. A habilidade de montaria corta o gasto até a metade, como nas montarias do jogo. Pairando ela recupera.");
               ExhaustedSpeed = B("Kvastur", "ExhaustedSpeed", 4f,
          "Out of stamina and flying on your eitr, her top speed in m/s (4 = a lox trotting).",
          "Sem fôlego e voando no seu eitr, a velocidade máxima dela em m/s (4 = o lox trotando).");
               MoodCheck = B("Kvastur", "MoodCheckSeconds", 120f,
          "Seconds between checks of her mood (calm / impatient) on the mount panel. Exhausted and nervous show at once.",
          "Segundos entre as checagens do humor dela (calma / impaciente) no painel da montaria. Exausta e nervosa aparecem na hora.");
               MoodPerStamina = B("Kvastur", "PatiencePerStaminaSpent", 0.12f,
          "Patience lost per point of stamina spent (effort is what wears her out, not time).",
          "Paciência perdida por ponto de fôlego gasto (é o esforço que cansa ela, não o tempo).");
               TemperMin = B("Kvastur", "TemperMin", 0.4f,
          "Each flight she rolls a temper between this value and the maximum, which multiplies the patience lost (lower = more patient on that flight).",
          "A cada voo ela sorteia um temperamento entre este valor e o máximo, que multiplica a paciência perdida (menor = mais paciente nesse voo).");
               TemperMax = B("Kvastur", "TemperMax", 1.6f,
          "Upper limit of the temper roll.", "Limite de cima do sorteio de temperamento.");
               SwampFactor = B("Kvastur", "SwampReactivity", 3f,
          "In the Swamp she gets distracted and jumps off to fight this many times more easily, from farther away and from higher up.",
          "No Pântano ela se distrai e pula para lutar este tanto mais fácil, de mais longe e de mais alto.");
               // This entry is filed under a "Lines" section of its own rather than "Kvastur".
               CalmChance = B("Lines", "CalmLineChance", 0.25f,
          "Chance per minute that she says a relaxed line when the flight is going smoothly.",
          "Chance por minuto de ela soltar uma frase tranquila quando está voando de boa.");
               NoMoodChance = B("Kvastur", "NotInTheMoodChance", 0.08f,
          "Chance, every time you try to mount, that she just doesn't feel like it (sweeps the air and says something). After that she refuses for 20 s.",
          "Chance, a cada vez que você tenta montar, de ela simplesmente não querer (varre o ar e fala). Depois disso ela recusa por 20 s.");
               MoodSlowMin = B("Kvastur", "SpeedWithoutPatience", 0.7f,
          "Speed multiplier with patience at zero (rises to 1 at patience 50).",
          "Multiplicador de velocidade com a paciência zerada (sobe até 1 com a paciência em 50).");
               HeavyMoodDrain = B("Kvastur", "LoadedPatienceLoss", 0.3f,
          "Extra patience lost per second flying with a heavy load.",
          "Paciência extra perdida por segundo voando carregada.");
               RainSpeed = B("Kvastur", "RainSpeed", 1.15f,
          "Speed multiplier in the rain.", "Multiplicador de velocidade na chuva.");
               WoundedFraction = B("Kvastur", "WoundedHealth", 0.3f,
          "Below this fraction of her health she is wounded: she won't let you mount and stays silent until she heals back above it.",
          "Abaixo desta fração da vida ela fica ferida: não aceita ser montada e fica quieta até se curar acima disso.");
               HealthRegen = B("Kvastur", "HealthRegen", 0.5f,
          "Health she recovers per second while not being ridden (her health is the broom's durability bar).",
          "Vida que ela recupera por segundo fora de uso (a vida dela é a barra de durabilidade da vassoura).");
               MistlandsRegen = B("Kvastur", "MistlandsRegenMultiplier", 3f,
          "In the Mistlands she heals this many times faster.",
          "Nas Terras Nebulosas ela se cura este tanto mais rápido.");
               AshPatienceLoss = B("Kvastur", "AshlandsPatienceLoss", 3f,
          "Patience lost per second flying over the Ashlands (she is afraid of the heat).",
          "Paciência perdida por segundo voando sobre as Cinzas (ela tem medo do calor).");
               AshSeconds = B("Kvastur", "AshlandsSecondsBeforeLanding", 6f,
          "Seconds she puts up with the Ashlands before landing on her own.",
          "Segundos que ela aguenta nas Cinzas antes de pousar por conta própria.");

               // switches de cada personalidade
               TDistract = B("Kvastur Traits", "GetsDistracted", true,
          "She gets distracted by nearby enemies and pulls toward them.",
          "Ela se distrai com inimigos por perto e puxa para eles.");
               TJump = B("Kvastur Traits", "JumpsAtEnemies", true,
          "She may jump off on her own to fight an enemy that is close and low.",
          "Ela pode pular sozinha para lutar com um inimigo perto e baixo.");
               TFightBack = B("Kvastur Traits", "FightsWhenYouAreHit", true,
          "When you are hit while riding, she dives and jumps off to fight the attacker.",
          "Quando você é atingido montado, ela mergulha e pula para lutar com quem bateu.");
               TLeave = B("Kvastur Traits", "CanGiveUpOnYou", true,
          "She may give up on you (on a whim or out of patience), thrash and drop you.",
          "Ela pode desistir de você (por capricho ou sem paciência), se debater e te largar.");
               TRefuse = B("Kvastur Traits", "RefusesWhenOutOfPatience", true,
          "Out of patience she refuses to fly, and if you insist she sulks for a minute.",
          "Sem paciência ela se recusa a voar e, se você insistir, fica emburrada por um minuto.");
               TOffDays = B("Kvastur Traits", "HasOffDays", true,
          "Sometimes she just isn't in the mood to fly (see NotInTheMoodChance).",
          "Às vezes ela simplesmente não está no clima para voar (veja NotInTheMoodChance).");
               TWeight = B("Kvastur Traits", "MindsTheWeight", true,
          "A heavy inventory makes her slower and more tired; over your carry capacity she won't take off.",
          "Inventário pesado deixa ela mais lenta e cansada; acima da sua capacidade de carga ela não decola.");
               TRain = B("Kvastur Traits", "LovesRain", true,
          "In the rain she flies faster, tires less, loses no patience and is rarely in a bad mood.",
          "Na chuva ela voa mais rápido, cansa menos, não perde paciência e quase nunca fica de mau humor.");
               TSwamp = B("Kvastur Traits", "SwampTemper", true,
          "In the Swamp she is much more eager to fight (see SwampReactivity).",
          "No Pântano ela fica muito mais briguenta (veja SwampReactivity).");
               TNervous = B("Kvastur Traits", "NervousWithoutEitr", true,
          "Out of stamina and out of your eitr she gets nervous and may drop you.",
          "Sem fôlego e sem o seu eitr ela fica nervosa e pode te largar.");
               TWounded = B("Kvastur Traits", "RestsWhenWounded", true,
          "Below WoundedHealth she won't let you mount and stays silent until she heals.",
          "Abaixo de WoundedHealth ela não aceita ser montada e fica quieta até se curar.");
               TMistlands = B("Kvastur Traits", "HealsFasterInMistlands", true,
          "She heals faster in the Mistlands (see MistlandsRegenMultiplier).",
          "Ela se cura mais rápido nas Terras Nebulosas (veja MistlandsRegenMultiplier).");
               TAshlands = B("Kvastur Traits", "FearsTheAshlands", true,
          "She is afraid of the heat of the Ashlands: she won't take off there, loses patience flying over it and lands on her own.",
          "Ela tem medo do calor das Cinzas: não decola lá, perde paciência voando por cima e pousa por conta própria.");
               TMetal = B("Kvastur Traits", "WontCarryMetal", true,
          "She won't fly with what the world's portals won't take (ores, bars, dragon eggs...; nothing if the world lets everything through portals). She won't take off, and if you pick it up in the air she lands.",
          "Ela não voa com o que os portais do mundo não deixam passar (minério, barras, ovos de dragão...; nada, se o mundo deixa passar tudo no portal). Não decola e, se você pegar no ar, ela pousa.");
               TTemper = B("Kvastur Traits", "VariableTemper", true,
          "Each flight she rolls a temper that changes how fast she loses patience (see TemperMin/TemperMax).",
          "A cada voo ela sorteia um temperamento que muda a rapidez com que perde a paciência (veja TemperMin/TemperMax).");
               TSlow = B("Kvastur Traits", "SlowsDownWhenImpatient", true,
          "With low patience she flies slower (see SpeedWithoutPatience).",
          "Com pouca paciência ela voa mais devagar (veja SpeedWithoutPatience).");
               RainMoodFactor = B("Kvastur", "RainBadMoodMultiplier", 0.2f,
          "In the rain, the chance of her being in a bad mood (not in the mood, giving up on a whim) is multiplied by this (0.2 = five times less).",
          "Na chuva, a chance de ela estar de mau humor (sem clima, desistir por capricho) é multiplicada por isto (0,2 = cinco vezes menos).");
               LeaveKeepsState = B("Kvastur", "LeavingKeepsHerState", true,
          "Her stamina, patience and health belong to her bond with you, shared by every broom: when she leaves you, she comes back as tired and impatient as she left. Off: the next broom arrives rested.",
          "O fôlego, a paciência e a vida dela são do vínculo com você, os mesmos em toda vassoura: quando ela vai embora, volta tão cansada e impaciente quanto saiu. Desligado: a próxima vassoura chega descansada.");
               DeathWounds = B("Kvastur", "DeathWoundsTheBond", true,
          "When she is destroyed, the bond is wounded: the next broom you craft arrives with minimum health and must heal before flying. Off: it arrives with full health.",
          "Quando ela é destruída, o vínculo fica ferido: a próxima vassoura que você fabricar chega com a vida no mínimo e precisa se curar antes de voar. Desligado: chega com a vida cheia.");
               DeathDropsRecipe = B("Kvastur", "DeathDropsRecipe", true,
          "When the broom-Kvastur is destroyed (killed while fighting or leaving), she drops the broom's recipe ingredients (Recipe.Ingredients) instead of the wild Kvastur's loot (wood, resin and a trophy).",
          "Quando a Kvastur-vassoura é destruída (morta lutando ou indo embora), ela deixa os ingredientes da receita da vassoura (Recipe.Ingredients) em vez do saque da Kvastur selvagem (madeira, resina e um troféu).");
               RainDrain = B("Kvastur", "RainDrain", 0.75f,
          "Stamina drain multiplier in the rain (in the rain she also loses no patience).",
          "Multiplicador do gasto de fôlego na chuva (na chuva ela também não perde paciência).");

               // Runs while SaveOnConfigSet is still off. Whatever it binds into Config during
               // this call is included in the single Save, and since it is bound before the orphan
               // cleanup, that cleanup does not drop it.
               Falas.Bind(Config);   // todas as legendas que ela diz

               DiveSpeed = B("Kvastur", "DiveSpeed", 14f,
          "m/s she descends when you are hit while riding, until she gets close to the ground and jumps off to fight.",
          "m/s que ela desce quando você é atacado montado, até chegar perto do chão e pular para lutar.");

          // The item's durability cap in AddItem comes from Mind.MaxHealth, not from reading this
          // entry directly.
          MaxHealthCfg = B("Kvastur", "MaxHealth", 700f,
               "Her health, on the broom and when she fights. Default = the wild Kvastur (700).",
               "A vida dela, na vassoura e quando luta. Padrão = a Kvastur selvagem (700).");
          // Read once in AddItem, where a negative value is clamped to 0.
          ItemWeight = B("Recipe", "Weight", 4f,
               "Weight of the broom item. Requires a restart.",
               "Peso do item da vassoura. Exige reiniciar.");
          KvStaminaMax = B("Kvastur", "MaxStamina", 240f,
               "Broom stamina. Default = the game's lox/asksvin saddle (240).",
               "Fôlego da vassoura. Padrão = sela do lox/askvin do jogo (240).");
          KvClimbDrain = B("Kvastur", "ClimbDrain", 1f,
               "Stamina per second while climbing.",
               "Estamina por segundo subindo.");
          KvHoverRegen = B("Kvastur", "RegenWhileRiding", 0.2f,
               "Recovery while mounted without boosting or climbing, like the game's saddle: this value + (1 - fraction) × it, per second, after 1 s.",
               "Recuperação montada sem acelerar nem subir, como a sela do jogo: este valor + (1 - fração) × ele, por segundo, depois de 1 s.");
          KvRestRegen = B("Kvastur", "RegenStored", 0.2f,
               "Recovery while stored in the inventory (same rule as the saddle).",
               "Recuperação guardada no inventário (mesma regra da sela).");
          MoodRideDrain = B("Kvastur", "PatienceLossFlying", 0.02f,
               "Patience lost per second just for flying (very little: effort is what wears her out).",
               "Paciência perdida por segundo só por estar voando (bem pouco: o que cansa é o esforço).");
          MoodAbuseDrain = B("Kvastur", "PatienceLossForcing", 2f,
               "Patience lost per second when you push her (W/Space) while she is exhausted.",
               "Paciência perdida por segundo forçando (W/Espaço) com ela exausta.");
          MoodRestRegen = B("Kvastur", "PatienceRegen", 0.3f,
               "Patience recovered per second when not in use.",
               "Paciência recuperada por segundo fora de uso.");
          DistractRange = B("Kvastur", "DistractionRange", 12f,
               "Meters: an enemy closer than this can distract the broom.",
               "Metros: um inimigo mais perto que isso pode distrair a vassoura.");
          DistractChance = B("Kvastur", "DistractionChance", 0.12f,
               "Chance every half second of getting distracted by the nearest enemy (rises with impatience).",
               "Chance a cada meio segundo de se distrair com o inimigo mais próximo (sobe com a impaciência).");
          AttackRange = B("Kvastur", "AttackRange", 6f,
               "Meters: with the enemy this close and less than 5 m above the ground, she may jump off to fight.",
               "Metros: com o inimigo assim de perto e a menos de 5 m do chão, ela pode pular para lutar.");
          AttackChance = B("Kvastur", "AttackChance", 0.06f,
               "Chance every half second of jumping off to fight (rises with impatience).",
               "Chance a cada meio segundo de pular para lutar (sobe com a impaciência).");
          WhimChance = B("Kvastur", "WhimChance", 0.003f,
               "Chance every 10 s that she simply gives up, even when calm.",
               "Chance a cada 10 s de ela simplesmente desistir, mesmo calma.");
          QuitChanceLow = B("Kvastur", "QuitChanceWithoutPatience", 0.30f,
               "Extra chance every 10 s of giving up with patience at zero (grows from 35 down).",
               "Chance extra a cada 10 s de desistir com a paciência em zero (cresce a partir de 35).");
          QuitWarning = B("Kvastur", "WarningBeforeDrop", 5f,
               "Seconds of warning (she thrashes) before dropping the player.",
               "Segundos de aviso (ela se debate) antes de largar o jogador.");

               Speed = B("Flight", "Speed", 12f,
               "m/s walking.", "m/s andando.");
               RunSpeed = B("Flight", "RunSpeed", 24f,
               "m/s holding run.", "m/s segurando correr.");
               VertSpeed = B("Flight", "VerticalSpeed", 7f,
               "m/s climbing (Space) and descending (Z).",
               "m/s subindo (Espaço) e descendo (Z).");
               LandSpeed = B("Flight", "LandingSpeed", 4f,
               "m/s descending when dismounting in the air.",
               "m/s descendo ao desmontar no ar.");
               Accel = B("Flight", "Acceleration", 6f,
               "m/s per second when accelerating (W).",
               "m/s por segundo ao acelerar (W).");
               Drag = B("Flight", "Braking", 4f,
               "m/s per second lost when releasing W or braking with S. At zero, the broom hovers.",
               "m/s por segundo perdidos ao soltar o W ou frear com S. Chegando a zero, a vassoura paira.");
               VertAccel = B("Flight", "VerticalAcceleration", 10f,
               "m/s per second to start and stop climbing or descending.",
               "m/s por segundo para começar e parar de subir ou descer.");
               ClimbAngle = B("Flight", "DiagonalAngle", 35f,
               "Degrees of the diagonal climb/dive when Space or Z is pressed while moving forward. Standing still, Space/Z goes straight up and down.",
               "Graus da subida/mergulho em diagonal quando Espaço ou Z é apertado andando para a frente. Parado, Espaço/Z sobe e desce reto.");
               TurnRateSlow = B("Flight", "TurnRateSlow", 120f,
               "Degrees per second of turning when still or slow.",
               "Graus por segundo de curva parada ou devagar.");
               TurnRateFast = B("Flight", "TurnRateFast", 55f,
               "Degrees per second of turning at top speed (wider turn).",
               "Graus por segundo de curva na velocidade máxima (curva mais aberta).");
               FollowCamera = B("Flight", "FollowCamera", false,
               "On: without A/D pressed, the heading turns toward where the camera looks. Off: W always goes where the character faces and only A/D turn.",
               "Ligado: sem A/D apertado, o rumo vai virando para onde a câmera olha. Desligado: W vai sempre para onde o personagem está virado e só A/D fazem curva.");
               TriggersClimb = B("Controller", "TriggersClimbDescend", true,
          "Controller (Xbox): RT climbs and LT descends, proportional to how hard you press. While mounted, the triggers don't attack or block. A also climbs.",
          "Controle (Xbox): RT sobe e LT desce, proporcional ao quanto aperta. Montado, os gatilhos não atacam nem defendem. A também sobe.");
               CameraClimb = B("Controller", "CameraFlight", false,
          "On: moving forward, she climbs when you look up and dives when you look down (mouse or right stick), like the flying mounts of many games.",
          "Ligado: andando para a frente, ela sobe quando você olha para cima e mergulha quando olha para baixo (mouse ou analógico direito), como as montarias voadoras de muitos jogos.");
               CameraDeadZone = B("Controller", "CameraDeadZone", 10f,
          "Degrees of camera up/down that don't change altitude (camera flight).",
          "Graus de câmera para cima/baixo que não mexem na altura (voo pela câmera).");
               // The cape settings are visual and go to the cache file, even though they sit
               // between the controller and key entries.
               CapeWind = VB("Visual", "CapeWindStrength", 1f,
          "Wind of the flight on the cape: a small wind zone on the rider blows against the flight with strength = speed × this (0 = cape as on the ground).",
          "Vento do voo na capa: uma zona de vento pequena no personagem sopra contra o voo com força = velocidade × isto (0 = capa como no chão).");
               CapeFlutter = VB("Visual", "CapeTurbulence", 0.3f,
          "Turbulence of that wind, 0 to 1 (0 = steady wind, the cape just streams back; 1 = gusty).",
          "Turbulência desse vento, de 0 a 1 (0 = vento constante, a capa só vai para trás; 1 = com rajadas).");
               // BepInEx stores KeyboardShortcut values as text, so a key combination with
               // modifiers can also be set in the file.
               UpKey = B("Keys", "Up", new KeyboardShortcut(KeyCode.Space),
               "Climbs.", "Sobe.");
                      DismountKey = B("Keys", "Dismount", new KeyboardShortcut(KeyCode.E),
                      "Dismounts (same as using the item). In the air it starts the landing; pressing again during the landing jumps off and falls. Does nothing if there is something interactable in your sights.",
                      "Desmonta (o mesmo que usar o item). No ar começa o pouso; apertando de novo durante o pouso, salta e cai. Não age se houver algo interagível na mira.");
               DownKey = B("Keys", "Down", new KeyboardShortcut(KeyCode.Z),
               "Descends.", "Desce.");

               // The rest of the pose, placement and hand settings are bound with VB. The
               // exceptions are CalmTime and LeaveRunTime, further down, which use B.
               BankFactor = VB("Visual", "BankInTurns", 0.045f,
               "How much the body leans sideways in turns.",
               "Quanto o corpo deita de lado nas curvas.");
               MaxBank = VB("Visual", "MaxBank", 35f,
               "Degrees.", "Graus.");
               MaxPitch = VB("Visual", "MaxPitch", 35f,
               "Degrees of nose up or down when climbing and descending.",
               "Graus de ponta para cima ou para baixo subindo e descendo.");
               BroomLength = VB("Visual", "Length", 1.9f,
               "Broom length in meters (the trophy is scaled to it).",
               "Comprimento da vassoura em metros (o troféu é escalado para isso).");
               BroomOffset = VB("Visual", "Position", new Vector3(0f, 0.51f, 0.17f),
               "Broom center relative to the player's feet.",
               "Centro da vassoura em relação aos pés do jogador.");
               BroomRotation = VB("Visual", "ExtraRotation", Vector3.zero,
               "Extra rotation in degrees, if the broom spawns crooked or backwards (e.g. 0,180,0).",
               "Rotação extra em graus, se a vassoura nascer torta ou ao contrário (ex.: 0,180,0).");
               LegKneesIn = VB("Visual", "LegsKneesIn", 18f,
               "Degrees bringing the knees inward, toward each other (- = outward). Sitting, this is what closes the legs.",
               "Graus levando os joelhos para dentro, um em direção ao outro (- = para fora). Sentado é isso que fecha as pernas.");
               LegHip = VB("Visual", "LegsThigh", 0f,
               "Degrees raising the thighs forward (- = lowers).",
               "Graus levantando as coxas para a frente (- = baixa).");
               LegSpread = VB("Visual", "LegsSpread", -21f,
               "Degrees spreading the legs to the sides (- = closes).",
               "Graus abrindo as pernas para os lados (- = fecha).");
               LegKnee = VB("Visual", "LegsKnee", 57f,
               "Degrees bending the knees more (- = straightens).",
               "Graus dobrando mais os joelhos (- = estica).");
               LegFoot = VB("Visual", "LegsFoot", 0f,
               "Degrees raising the tips of the feet (- = points down).",
               "Graus levantando a ponta dos pés (- = aponta para baixo).");
               LeanSide = VB("Visual", "TorsoSide", 0f,
               "Degrees the torso leans sideways (+ = right).",
               "Graus que o tronco inclina para o lado (+ = direita).");
               LeanTwist = VB("Visual", "TorsoTwist", 0f,
               "Degrees the torso twists around the spine (+ = turns right).",
               "Graus que o tronco gira em volta da coluna (+ = vira para a direita).");
               ElbowRight = VB("Visual", "ElbowRight", 0f,
               "Degrees rotating the right elbow around the shoulder-hand line (+ = out/up).",
               "Graus girando o cotovelo direito em volta da linha ombro-mão (+ = para fora/cima).");
               ElbowLeft = VB("Visual", "ElbowLeft", 0f,
               "Degrees rotating the left elbow around the shoulder-hand line (+ = out/up).",
               "Graus girando o cotovelo esquerdo em volta da linha ombro-mão (+ = para fora/cima).");
               HandRotRight = VB("Visual", "RightHandFreeRotation", Vector3.zero,
               "Extra right hand rotation in degrees: x = bends up/down, y = in/out, z = around the arm.",
               "Giro extra da mão direita em graus: x = dobra para cima/baixo, y = para dentro/fora, z = em volta do braço.");
               HandRotLeft = VB("Visual", "LeftHandFreeRotation", Vector3.zero,
               "Extra left hand rotation in degrees (same axes, mirrored).",
               "Giro extra da mão esquerda em graus (mesmos eixos, espelhados).");
               // CalmTime and LeaveRunTime use B, so they belong to the main config even though
               // they sit among the visual entries.
               CalmTime = B("Kvastur", "SecondsWithoutFightToReturn", 6f,
               "After the fight, with no enemy within 15 m for this long, she turns back into a broom on the ground.",
               "Depois da luta, sem inimigo a 15 m por este tempo, ela vira vassoura no chão.");
               LeaveRunTime = B("Kvastur", "SecondsRunningWhenLeaving", 10f,
               "When she gives up on you, she runs for this long and drops as a broom where she stops.",
               "Quando desiste de você, ela corre por este tempo e cai como vassoura onde parar.");
               RollRight = VB("Visual", "RightHandRoll", 0f,
               "Extra degrees rolling the right hand around the shaft.",
               "Graus extras girando a mão direita em volta do cabo.");
               RollLeft = VB("Visual", "LeftHandRoll", 0f,
               "Extra degrees rolling the left hand around the shaft.",
               "Graus extras girando a mão esquerda em volta do cabo.");
               BroomPitch = VB("Visual", "BroomPitch", 15f,
               "Degrees the broom tip is raised while flying: brings the shaft up to the hands.",
               "Graus que a ponta da vassoura fica levantada enquanto voa: sobe o cabo até as mãos.");
               RightHand = VB("Visual", "RightHand", new Vector3(0f, 0.00f, 0.64f),
               "Where the right hand grabs the shaft, in meters from the broom center (Z = forward).",
               "Onde a mão direita agarra o cabo, em metros a partir do centro da vassoura (Z = para a frente).");
               LeftHand = VB("Visual", "LeftHand", new Vector3(0f, 0.00f, 0.62f),
               "Where the left hand grabs the shaft.",
               "Onde a mão esquerda agarra o cabo.");
               Lean = VB("Visual", "TorsoLean", 42f,
               "Degrees the torso leans forward while flying, to reach the shaft.",
               "Graus que o tronco inclina para a frente enquanto voa, para alcançar o cabo.");
               FingerCurl = VB("Visual", "FingerCurl", 70f,
               "Degrees each finger joint bends into the palm, closing the fist on the shaft (0 = hand as the animation leaves it).",
               "Graus que cada falange dobra para dentro da palma, fechando o punho no cabo (0 = mão como a animação deixar).");
               ThumbCurl = VB("Visual", "ThumbCurl", 35f,
               "Degrees each thumb joint bends toward the palm.",
               "Graus que cada falange do polegar dobra para a palma.");
               // The pose name is free text, and this file does not check it against the listed
               // animations.
               SitAnimation = VB("Visual", "Animation", "attach_chair",
               "Game pose while flying: attach_chair (sitting, default), attach_asksvin, attach_lox, attach_moose.",
               "Pose do jogo enquanto voa: attach_chair (sentado, padrão), attach_asksvin, attach_lox, attach_moose.");

          // entradas órfãs do cfg são descartadas, para o Save não regravá-las
         PropertyInfo orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
         // Reads ConfigFile's non-public OrphanedEntries through reflection. If the property isn't
         // found, or its value isn't that dictionary type, the step is silently skipped. Only the
         // main Config is cleaned, and only keys that none of the binds above claimed are dropped.
         if (orphaned?.GetValue(Config, null) is Dictionary<ConfigDefinition, string> lost) lost.Clear();

         // Restored before saving, so value changes made after Awake save the way the file was set
         // up to before.
         Config.SaveOnConfigSet = autoSave;
         Config.Save();   // grava o arquivo uma única vez, com tudo o que foi criado

         // Applies every Harmony patch class in this assembly under the plugin Id. It runs after
         // all binding, so the static entries are already set before any patched method can run.
         new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
         // AddItem waits for this Jotunn event because it clones the game's trophy prefab, which
         // isn't available earlier.
         PrefabManager.OnVanillaPrefabsAvailable += AddItem;
         // Both tables go into this plugin's Jotunn localization. Their keys omit the "$" that
         // ItemToken and the description token carry on the item.
         CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
         // AddTranslation takes the language name by ref, so it must be held in a variable. The
         // same variable is reused for the second language.
         string idioma = "English"; // idioma principal dos tokens do item
         loc.AddTranslation(ref idioma, new Dictionary<string, string>
         {
                   { "item_kvasturbroom", "Kvastur Broom" },
                   { "item_kvasturbroom_desc", "A broom imbued with spirits and magic." },
         });
         idioma = "Portuguese_Brazilian";
         loc.AddTranslation(ref idioma, new Dictionary<string, string>
         {
                   { "item_kvasturbroom", "Vassoura Kvastur" },
                   { "item_kvasturbroom_desc", "Uma vassoura imbuída de espíritos e magia." },
         });
      }

      // a receita vem da string do cfg: "Prefab:qtd, Prefab:qtd, ..."
      internal static RequirementConfig[] ParseRecipe(string text)
      {
          // Splits on commas, then splits each part on a colon. For example, the default "Eitr:10,
          // TrophyKvastur:1, Ectoplasm:5" yields three requirements: Eitr 10, TrophyKvastur 1 and
          // Ectoplasm 5.
          var list = new List<RequirementConfig>();
          // A null text becomes an empty string. Its single empty part is skipped, so null ends in
          // the default recipe.
          foreach (string parteRaw in (text ?? "").Split(','))
          {
              string parte = parteRaw.Trim();
              if (parte.Length == 0) continue;                           // aceita "Wood:100, Resin:10, ,"
              // Each part needs exactly one colon. "Wood" gives one piece and "Wood:1:2" gives
              // three, and both fail the length test below.
              string[] par = parte.Split(':');
              // Rejects an empty prefab name, an amount that isn't an integer or overflows int
              // (TryParse returns false), and zero or negative amounts. For example, "Wood:0" and
              // "Wood:x" are logged and skipped while the valid parts are kept. Only the shape is
              // checked; the prefab name is not looked up.
              if (par.Length != 2 || par[0].Trim().Length == 0
                  || !int.TryParse(par[1].Trim(), out int q) || q <= 0)
              { Log.LogWarning("Recipe: ignored \"" + parte + "\" (use Prefab:amount)."); continue; }
              // The arguments are the prefab name, the amount, 0 extra per upgrade level, and
              // recover set to true. The same prefab listed twice becomes two separate entries.
              list.Add(new RequirementConfig(par[0].Trim(), q, 0, true));
          }
          // Reached when every part was blank or rejected, as with "Wood, :3", or when the text
          // was empty.
          if (list.Count == 0)
          {
              Log.LogWarning("Recipe empty or invalid; using the default: " + DefaultRecipe);
              // The recursion stops after one level, because the constant DefaultRecipe parses
              // into three valid entries.
              return ParseRecipe(DefaultRecipe);
          }
          return list.ToArray();
      }

      /// <summary>
      /// Builds and registers the broom item. It runs from the Jotunn event hooked in Awake, after
      /// the recipe and weight entries have been bound.
      /// </summary>
      void AddItem()
      {
         // Unsubscribes first, so the item is created and registered only once even if the event
         // is raised again.
         PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

         // estação e receita vêm do cfg (Recipe.Station, Recipe.Ingredients, Recipe.StationLevel)
         // referências de estação comuns: piece_magetable (Mesa Galdr), piece_workbench (Bancada),
         // forge (Forja), piece_artisanstation (Mesa do Artesão), blackforge (Forja Negra)
         var cfg = new ItemConfig
         {
                   Name = ItemToken,                                 // tokens do idioma, nunca literais
                   Description = "$item_kvasturbroom_desc",
                   CraftingStation = RecipeStation.Value.Trim(),
                   MinStationLevel = Mathf.Max(1, RecipeStationLevel.Value),
                   Requirements = ParseRecipe(RecipeItems.Value),
         };
         // ItemName becomes the new prefab's name. The trophy prefab supplies the model and the
         // base ItemDrop that the following lines adjust.
         var broom = new CustomItem(ItemName, "TrophyKvastur", cfg);   // clona o prefab do troféu da Kvastur
         var shared = broom.ItemDrop.m_itemData.m_shared;          // atributos do item
         // Together with the stack size of 1 set next, each broom keeps its own slot and its own
         // ItemData, so each copy carries its own durability value, which this mod uses as her
         // health.
         shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
         shared.m_maxStackSize = 1;
         // A negative configured weight becomes 0, so the broom never reduces total inventory
         // weight.
         shared.m_weight = Mathf.Max(0f, ItemWeight.Value);
         // The broom item itself may pass through portals.
         shared.m_teleportable = true;
         // a vida da Kvastur é a barra de durabilidade da vassoura.
         shared.m_useDurability = true;
         // Read once here, so the durability cap is whatever Mind.MaxHealth returns at the moment
         // the item is registered.
         shared.m_maxDurability = Mind.MaxHealth;
         // With no gain per level, a higher item quality never raises the durability cap.
         shared.m_durabilityPerLevel = 0;
         shared.m_durabilityDrain = 0;                              // não gasta durabilidade sozinha
         shared.m_canBeReparied = false;                            // não repara com arma de reparo nem na estação: ela se cura sozinha
         // Hands the finished item and its recipe config to Jotunn's ItemManager.
         ItemManager.Instance.AddItem(broom);
      }
   }

}
