// Stand-in for the Unity engine: objects with names, GameObjects holding components, behaviours
// whose Awake and OnDestroy run as the engine runs them, and textures and sprites. PNG decoding is
// done by StbImageSharp.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Like the engine's Instantiate: a copy that the original never sees changes of.
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        protected internal virtual Object Copy() => (Object)MemberwiseClone();

        /// <summary>
        /// Destruction here is immediate and leaves a GameObject itself in place with only its
        /// components removed, while Unity defers it to the end of the frame and destroys the
        /// object too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
                foreach (Component component in gameObject.components.ToList())
                    Destroy(component);
            else if (obj is Component component && component.gameObject.components.Remove(component))
                component.RunMessage("OnDestroy");
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As in the engine, the component's Awake runs as soon as it is added.
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            component.RunMessage("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        protected internal override Object Copy()
        {
            var copy = (GameObject)base.Copy();
            copy.components = components.Select(c => (Component)c.Copy()).ToList();
            foreach (Component component in copy.components)
                component.gameObject = copy;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        // Engine messages such as Awake are private methods found by name.
        internal void RunMessage(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                throw exception.InnerException;
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public static class ImageConversion
    {
        // Replaces the texture's contents and size with the decoded image; false when the bytes
        // are no image.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.width = image.Width;
            tex.height = image.Height;
            return true;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x, y, width, height;
    }

    public struct Vector2
    {
        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float x, y;
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }

        /// <summary>
        /// Only the rect is kept; the texture, pivot and pixels per unit are ignored, unlike
        /// Unity's sprite, which holds its texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { rect = rect };
        }
    }
}
