// Stand-in for the Unity engine, not the engine itself: only what the game's scripts use, plus
// Engine, the stand-in's own calls that run a frame as the Unity player would. Nothing is drawn:
// a Text prints its new text as a line, tagged with its object's name, and an AudioSource prints
// the clip it plays.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the UnityEngine types the scripts use. Engine.Frame runs Awake, Start and Update,
    /// then the tweens and the delayed destroys.
    /// </summary>
    public static class Engine
    {
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static List<GameObject> destroyed = new List<GameObject>();

        // Drops the objects of the scene before, as loading a new scene does.
        public static void NewScene()
        {
            behaviours.Clear();
            destroyed.Clear();
            DG.Tweening.Tweener.tweens.Clear();
        }

        // One frame: Awake and Start of live behaviours that have not had them, then every Update,
        // the tweens, and last the destroys.
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            List<MonoBehaviour> live = behaviours.FindAll(b => b.IsLive());
            foreach (MonoBehaviour b in live)
            {
                if (!b.awoken)
                {
                    b.awoken = true;
                    b.Call("Awake");
                }
            }
            foreach (MonoBehaviour b in live)
            {
                if (!b.started)
                {
                    b.started = true;
                    b.Call("Start");
                }
            }
            foreach (MonoBehaviour b in live)
            {
                b.Call("Update");
            }
            DG.Tweening.Tweener.StepAll(deltaTime);
            foreach (GameObject go in destroyed)
            {
                go.destroyed = true;
                go.transform.parent = null;
            }
            destroyed.Clear();
        }
    }

    public class Object
    {
        public string name;

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Components are shallow copies here; Unity points references inside the copied
            // hierarchy at the clones instead, which this stub does not do.
            GameObject copy = original.Copy(parent);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Takes effect at the end of the frame.
        public static void Destroy(GameObject obj)
        {
            Engine.destroyed.Add(obj);
        }
    }

    public class GameObject : Object
    {
        public Transform transform;
        public bool activeSelf = true;
        internal bool destroyed;
        private List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)components.Find(c => c is T);
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                // Unity calls Awake as soon as a component is added to an active object; here
                // Awake waits for the next Frame, so GameRoot.Instance stays null until then.
                b.awoken = false;
                b.started = false;
                Engine.behaviours.Add(b);
            }
        }

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(name);
            copy.activeSelf = activeSelf;
            copy.transform.position = transform.position;
            copy.transform.parent = parent;
            foreach (Component c in components)
            {
                if (!(c is Transform))
                {
                    copy.Attach(c.Clone());
                }
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.Copy(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        internal Component Clone()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
        internal bool started;

        // Active and not destroyed, up to the root.
        internal bool IsLive()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf || t.gameObject.destroyed)
                {
                    return false;
                }
            }
            return true;
        }

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        /// <summary>
        /// A plain field, with no local position: in this stub moving a parent does not move its
        /// children, unlike Unity.
        /// </summary>
        public Vector3 position;
        private Transform parentTr;
        private List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return parentTr; }
            set
            {
                parentTr?.children.Remove(this);
                parentTr = value;
                parentTr?.children.Add(this);
            }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public Transform Find(string n)
        {
            return children.Find(c => c.gameObject.name == n);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }
    }

    public class Material : Object
    {
        public Color color;
    }

    public class MeshRenderer : Component
    {
        public Material material;
    }

    public class AnimationCurve
    {
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        public AudioClip clip;

        public void Play()
        {
            System.Console.WriteLine("[" + gameObject.name + "] 播放 " + clip.name);
        }
    }

    public static class Resources
    {
        // There are no assets: a blank one of that name.
        public static T Load<T>(string path) where T : Object, new()
        {
            // Unity returns null for a path with no asset; this stub always gives a new blank
            // asset.
            return new T { name = path };
        }
    }

    public static class Mathf
    {
        public static int Abs(int value)
        {
            return System.Math.Abs(value);
        }
    }

    public static class Random
    {
        private static System.Random random = new System.Random();

        // max is excluded.
        public static int Range(int min, int max)
        {
            return random.Next(min, max);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            System.Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            System.Console.Error.WriteLine(message);
        }
    }

    public static class Time
    {
        public static float deltaTime;
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        private string content;

        public string text
        {
            get { return content; }
            set
            {
                content = value;
                System.Console.WriteLine("[" + gameObject.name + "] " + value);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
