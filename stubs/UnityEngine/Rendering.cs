// Stand-in for Unity's rendering, particle, physics and animation components; plain data holders.
namespace UnityEngine
{
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class ParticleSystem : Component { public struct MinMaxGradient { } public struct MinMaxCurve { } }
    public class Light : Behaviour { }
    public class Collider : Component { }
    public class CapsuleCollider : Collider { }
    public class Rigidbody : Component { public Vector3 velocity { get; set; } public Vector3 angularVelocity { get; set; } }
    public class Animator : Behaviour { }
    public class TextMesh : Component { }
    public class Material : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Sprite : Object { }
    public class Mesh : Object { }
    public class AssetBundle : Object { }
    public class MaterialPropertyBlock { }
    public class GUIStyle { }
}
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }
