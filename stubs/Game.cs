// Stand-in for the game's own assembly (the host game), not the game itself: only the types and members
// that src/ calls. Inventories, ZDO values, input state, chat bubbles, the mount HUD and localization
// really keep and answer what they are given; the world, physics, AI and networking are plain stand-ins
// that let the plug-in's code run. The patched methods are real, non-inlined methods.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class GameCamera : MonoBehaviour { }
public class HitData { }
public class Hud : MonoBehaviour { }
public interface Interactable { }
public class ItemDrop : MonoBehaviour { }
public class MonsterAI : MonoBehaviour { }
public class ZNetView : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
public class ObjectDB : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class Localization { }
public class CharacterDrop : MonoBehaviour { }
