// Stand-in for Valheim's network, scene, object database, console and HUD; plain, single player.
using UnityEngine;

public class ZNet : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class ObjectDB : MonoBehaviour { }
public class Game : MonoBehaviour { }
public class Terminal : MonoBehaviour { }
public class Minimap : MonoBehaviour { }
public class Chat : Terminal { }
public class EnemyHud : MonoBehaviour { }
public class ZDO { }
public struct ZDOID { }
public class ZPackage { }
public class EffectList { }
