// Stand-in only (no such class in Unity): runs the engine's frames, messages, coroutines, destruction,
// cloning, key state and the IMGUI pass, so the host, example and tests can drive the stand-in game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        public sealed partial class DrawnItem
        {
            public string Kind;
            public Rect Rect;
            public string Text;

            public override string ToString()
            {
                return Kind + " " + Rect + " " + Text;
            }
        }

        // What OnGUI drew in the last frame's repaint pass, in screen coordinates (items off screen are left out).
        public static readonly List<DrawnItem> Drawn = new List<DrawnItem>();
        // Exceptions thrown by messages and coroutines (Unity logs them and goes on; so does this).
        public static readonly List<Exception> Errors = new List<Exception>();

        private static readonly List<Object> s_objects = new List<Object>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> s_destroyAt = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<MonoBehaviour, int> s_guiDepth = new Dictionary<MonoBehaviour, int>();
        private static readonly List<Event> s_events = new List<Event>();
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_released = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        internal static Vector2 s_mouse = new Vector2(-1f, -1f);

        // ------------------------------------------------------------------ input

        // The key goes down on the next frame only (GetKeyDown and GetKey true during it).
        public static void Press(KeyCode key)
        {
            s_pressed.Add(key);
        }

        // Holds the key from the next frame on, or lets it go (GetKeyUp true on the next frame).
        public static void Hold(KeyCode key, bool held)
        {
            if (held)
            {
                s_held.Add(key);
            }
            else if (s_held.Remove(key))
            {
                s_released.Add(key);
            }
        }

        // Queues a left click (mouse down, then up) at a screen point for the next frame; the mouse stays there.
        public static void Click(Vector2 point)
        {
            Queue(new Event { type = EventType.MouseDown, button = 0, m_screen = point });
            Queue(new Event { type = EventType.MouseUp, button = 0, m_screen = point });
        }

        // Queues any IMGUI event (its mousePosition in screen coordinates) for the next frame's OnGUI.
        public static void Queue(Event e)
        {
            s_events.Add(e);
        }

        // ------------------------------------------------------------------ frames

        public static void Step(float seconds)
        {
            Time.frameCount++;
            Time.deltaTime = seconds;
            // FixedUpdate runs exactly once per step, and fixedDeltaTime is the step itself; Unity
            // runs FixedUpdate at its own fixed interval, zero or more times a frame. Time scale
            // plays no part here, so deltaTime always equals unscaledDeltaTime.
            Time.fixedDeltaTime = seconds;
            Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            s_down = new HashSet<KeyCode>(s_pressed);
            s_up = new HashSet<KeyCode>(s_released);
            s_pressed.Clear();
            s_released.Clear();

            List<MonoBehaviour> live = Live();
            foreach (MonoBehaviour mb in live)
            {
                if (!mb.m_started && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    object r = Send(mb, "Start");
                    if (r is IEnumerator routine)
                    {
                        StartCoroutine(mb, routine);
                    }
                }
            }
            foreach (MonoBehaviour mb in live)
            {
                if (mb.m_started && mb.isActiveAndEnabled)
                {
                    Send(mb, "FixedUpdate");
                }
            }
            foreach (MonoBehaviour mb in live)
            {
                if (mb.m_started && mb.isActiveAndEnabled)
                {
                    Send(mb, "Update");
                }
            }
            RunCoroutines();
            foreach (MonoBehaviour mb in live)
            {
                if (mb.m_started && mb.isActiveAndEnabled)
                {
                    Send(mb, "LateUpdate");
                }
            }
            foreach (var kv in s_destroyAt.Where(kv => kv.Value <= Time.time).ToList())
            {
                s_destroyAt.Remove(kv);
                DestroyNow(kv.Key);
            }
            RunGui();
            s_down.Clear();
            s_up.Clear();
        }

        // Destroys every object and clears the clock, keys, events and drawings (for tests).
        public static void Reset()
        {
            foreach (GameObject go in s_objects.OfType<GameObject>().Where(g => g.transform != null && g.transform.parent == null).ToList())
            {
                DestroyNow(go);
            }
            foreach (Object o in s_objects.ToList())
            {
                o.m_destroyed = true;
            }
            s_objects.Clear();
            s_coroutines.Clear();
            s_destroyAt.Clear();
            s_guiDepth.Clear();
            s_events.Clear();
            s_pressed.Clear();
            s_released.Clear();
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            Drawn.Clear();
            Errors.Clear();
            PlayerPrefs.Clear();
            s_mouse = new Vector2(-1f, -1f);
            Time.time = Time.deltaTime = Time.fixedDeltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
        }

        private static List<MonoBehaviour> Live()
        {
            return s_objects.OfType<MonoBehaviour>().Where(m => m && m.m_awoken).ToList();
        }

        // Calls a message (private or public instance method without parameters) if the type has one.
        internal static object Send(Component c, string message)
        {
            Type t = c.GetType();
            if (!s_methods.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type k = t; k != null && m == null && k != typeof(Component); k = k.BaseType)
                {
                    m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                s_methods[(t, message)] = m;
            }
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException, t.Name + "." + message);
                return null;
            }
        }

        private static void Report(Exception e, string where)
        {
            Errors.Add(e);
            System.Console.Error.WriteLine("[Engine] exception in " + where + ": " + e);
        }

        // ------------------------------------------------------------------ objects

        internal static void Track(Object o)
        {
            s_objects.Add(o);
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (Object o in s_objects.ToList())
            {
                if (!o || !type.IsInstanceOfType(o))
                {
                    continue;
                }
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (includeInactive || go == null || go.activeInHierarchy)
                {
                    yield return o;
                }
            }
        }

        internal static void AwakeComponent(Component c)
        {
            if (c.m_awoken || !c)
            {
                return;
            }
            c.m_awoken = true;
            // Only Awake is sent; Unity follows it with OnEnable for an enabled behaviour.
            Send(c, "Awake");
        }

        // Awakes the components of an object that became active, and of its active children.
        internal static void AwakeTree(GameObject go)
        {
            if (!go || !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_components.ToList())
            {
                AwakeComponent(c);
            }
            foreach (Transform child in go.transform.m_children.ToList())
            {
                AwakeTree(child.gameObject);
            }
        }

        internal static void DestroyLater(Object o, float at)
        {
            s_destroyAt.Add(new KeyValuePair<Object, float>(o, at));
        }

        internal static void DestroyNow(Object o)
        {
            if (!o)
            {
                return;
            }
            if (o is Transform tr)
            {
                o = tr.gameObject;
            }
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in go.m_components.ToList())
                {
                    DestroyComponent(c);
                }
                Transform p = go.transform.m_parent;
                if (p != null)
                {
                    p.m_children.Remove(go.transform);
                }
            }
            else if (o is Component comp)
            {
                comp.gameObject.m_components.Remove(comp);
                DestroyComponent(comp);
            }
            o.m_destroyed = true;
            s_objects.Remove(o);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_destroyed)
            {
                return;
            }
            if (c.m_awoken && c is MonoBehaviour mb)
            {
                // Only OnDestroy is sent; for an enabled behaviour on an active object, Unity
                // calls OnDisable first.
                Send(mb, "OnDestroy");
                s_coroutines.RemoveAll(r => r.m_owner == mb);
                s_guiDepth.Remove(mb);
            }
            c.m_destroyed = true;
            s_objects.Remove(c);
        }

        // Object.Instantiate: a game object is copied with its children and components (fields copied; fields that
        // point into the copied hierarchy are pointed at the copies); a component's whole object is copied.
        internal static Object Clone(Object original, Transform parent, bool worldSpace = false)
        {
            if (original is GameObject go)
            {
                var map = new Dictionary<Object, Object>();
                GameObject copy = CloneTree(go, map);
                foreach (Component c in map.Values.OfType<Component>())
                {
                    Remap(c, map);
                }
                copy.name = go.name + "(Clone)";
                if (parent != null)
                {
                    copy.transform.SetParent(parent, worldSpace);
                }
                AwakeTree(copy);
                return copy;
            }
            if (original is Component comp)
            {
                var map = new Dictionary<Object, Object>();
                GameObject copy = CloneTree(comp.gameObject, map);
                foreach (Component c in map.Values.OfType<Component>())
                {
                    Remap(c, map);
                }
                copy.name = comp.gameObject.name + "(Clone)";
                if (parent != null)
                {
                    copy.transform.SetParent(parent, worldSpace);
                }
                AwakeTree(copy);
                return map[comp];
            }
            Object o = original.ShallowCopy();
            o.name = original.name + "(Clone)";
            return o;
        }

        private static GameObject CloneTree(GameObject go, Dictionary<Object, Object> map)
        {
            GameObject copy = (GameObject)go.ShallowCopy();
            copy.m_components = new List<Component>();
            map[go] = copy;
            foreach (Component c in go.m_components)
            {
                Component cc = (Component)c.ShallowCopy();
                cc.m_gameObject = copy;
                cc.m_awoken = false;
                cc.CopySerializedData();
                if (cc is MonoBehaviour mb)
                {
                    mb.m_started = false;
                }
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            copy.m_transform = (Transform)map[go.transform];
            copy.m_transform.m_parent = null;
            copy.m_transform.m_children = new List<Transform>();
            foreach (Transform child in go.transform.m_children)
            {
                GameObject cg = CloneTree(child.gameObject, map);
                cg.m_transform.m_parent = copy.m_transform;
                copy.m_transform.m_children.Add(cg.m_transform);
            }
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type k = c.GetType(); k != null && k != typeof(Component); k = k.BaseType)
            {
                if (k == typeof(Transform))
                {
                    continue;
                }
                // Every instance field is pointed at the copy, private and unserialised fields
                // included; Unity copies and remaps only serialised fields and leaves the others
                // at their defaults.
                foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out Object nv))
                    {
                        f.SetValue(c, nv);
                    }
                }
            }
        }

        // ------------------------------------------------------------------ coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToList())
            {
                if (!co.m_owner || !co.m_owner.gameObject.activeInHierarchy)
                {
                    co.m_done = true;
                }
                else if (Time.time >= co.m_resumeAt && (co.m_waitFor == null || co.m_waitFor.m_done))
                {
                    co.m_waitFor = null;
                    Advance(co);
                }
                if (co.m_done)
                {
                    s_coroutines.Remove(co);
                }
            }
        }

        // Runs the routine to its next yield: null waits a frame, WaitForSeconds waits game time, an IEnumerator
        // runs nested, a Coroutine is waited for.
        private static void Advance(Coroutine co)
        {
            while (co.m_stack.Count > 0)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e, co.m_owner.GetType().Name + " coroutine");
                    co.m_done = true;
                    return;
                }
                if (!more)
                {
                    co.m_stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.m_stack.Push(nested);
                    continue;
                }
                // Any other yielded value waits one frame, like null; Unity gives instructions
                // such as WaitForEndOfFrame and WaitForFixedUpdate their own timing.
                if (y is WaitForSeconds w)
                {
                    co.m_resumeAt = Time.time + w.m_seconds;
                }
                else if (y is Coroutine other)
                {
                    co.m_waitFor = other;
                }
                return;
            }
            co.m_done = true;
        }

        // ------------------------------------------------------------------ IMGUI

        // Input events first (topmost script first, so the top button takes a click), then the repaint pass
        // (bottom first) that is recorded into Drawn.
        private static void RunGui()
        {
            // No Layout event is sent, although Unity sends one before each input event and before
            // the repaint; OnGUI code that acts on a Layout pass never sees one here.
            List<MonoBehaviour> guis = Live().Where(m => m.m_started && m.isActiveAndEnabled && HasMessage(m, "OnGUI")).ToList();
            List<MonoBehaviour> order = guis.OrderBy(m => s_guiDepth.TryGetValue(m, out int d) ? d : 0).ToList();
            List<Event> events = s_events.ToList();
            s_events.Clear();
            foreach (Event e in events)
            {
                s_mouse = e.m_screen;
                foreach (MonoBehaviour mb in order)
                {
                    Gui(mb, e, false);
                }
            }
            Drawn.Clear();
            order.Reverse();
            foreach (MonoBehaviour mb in order)
            {
                Gui(mb, new Event { type = EventType.Repaint, m_screen = s_mouse }, true);
            }
            Event.current = null;
        }

        private static void Gui(MonoBehaviour mb, Event e, bool repaint)
        {
            if (!mb.isActiveAndEnabled)
            {
                return;
            }
            Event.current = e;
            GUI.BeginPass(repaint);
            Send(mb, "OnGUI");
            s_guiDepth[mb] = GUI.depth;
        }

        private static bool HasMessage(MonoBehaviour m, string message)
        {
            for (Type k = m.GetType(); k != null && k != typeof(Component); k = k.BaseType)
            {
                if (k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null) != null)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Record(string kind, Rect screenRect, string text)
        {
            Drawn.Add(new DrawnItem { Kind = kind, Rect = screenRect, Text = text ?? "" });
        }
    }
}
