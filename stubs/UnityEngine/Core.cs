// Stand-in for the Unity engine's core (objects, components, transforms, frame loop); not Unity itself.
namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public class Transform : Component { }
    public class Coroutine { }
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Color32 { }
    public struct Bounds { }
}
namespace UnityEngine.SceneManagement { public struct Scene { } }
