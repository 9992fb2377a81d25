// Stand-in for the rest of Unity the mod touches: audio source, immediate-mode GUI, text enums, asset bundles, RequireComponent.
using System;

namespace UnityEngine
{
    /// <summary>Components of these types are added along with the marked component (honoured by AddComponent).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public Type m_Type0;
    }

    public class AudioSource : Behaviour
    {
    }

    /// <summary>Only referenced; the stand-in has no bundles to load.</summary>
    public class AssetBundle : Object
    {
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter
    }

    public enum TextAlignment
    {
        Left,
        Center
    }

    public class GUIStyleState
    {
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public sealed class GUILayoutOption
    {
    }

    /// <summary>Nothing is drawn: layout calls do nothing.</summary>
    public static class GUILayout
    {
        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }
}
