// Stand-in for the engine (not the real engine): the frame loop and the scene registries behind GameObject and
// MonoBehaviour: lifecycle calls, Update in creation order, deferred destruction, cloning, and Reset for tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    internal static class StandInHost
    {
        // Every GameObject not yet destroyed, in creation order (prefab assets included).
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        // Every MonoBehaviour not yet destroyed, in creation order.
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static double s_lastFrameSeconds;
        private static bool s_dirtyObjects;
        private static bool s_dirtyBehaviours;

        // Raised by Reset after the scene is cleared, so other stand-in parts clear their own statics.
        internal static event Action Resetting;

        // One frame: advances Time by the real time since the last frame (at most 0.1 s), calls Start/Update on every
        // enabled behaviour of a live GameObject in creation order, then removes what was destroyed.
        internal static void Frame()
        {
            double now = s_clock.Elapsed.TotalSeconds;
            // Time advances by at most 0.1 s per frame in this stub, while the engine caps
            // deltaTime at Time.maximumDeltaTime, which defaults to a third of a second.
            Time.Advance((float)Math.Min(0.1, now - s_lastFrameSeconds));
            s_lastFrameSeconds = now;
            MonoBehaviour[] snapshot = s_behaviours.ToArray();
            foreach (MonoBehaviour mb in snapshot)
            {
                if (mb.m_destroyed || !mb.m_enabled || !mb.m_awoken || mb.m_gameObject == null || !mb.m_gameObject.IsLive) continue;
                Messages m = MessagesOf(mb.GetType());
                if (!mb.m_started)
                {
                    mb.m_started = true;
                    Call(m.Start, mb);
                    if (mb.m_destroyed || !mb.m_enabled || !mb.m_gameObject.IsLive) continue;
                }
                Call(m.Update, mb);
            }
            FlushDestroyed();
            Compact();
        }

        // Clears the scene and every registry, and restarts Time.
        internal static void Reset()
        {
            s_pendingDestroy.Clear();
            foreach (GameObject go in s_objects.ToArray())
                if (go.m_transform.m_parent == null && !go.m_destroyed)
                    Erase(go, false);
            s_objects.Clear();
            s_behaviours.Clear();
            s_lastFrameSeconds = s_clock.Elapsed.TotalSeconds;
            Time.Restart();
            Physics.ResetState();
            RenderTexture.active = null;
            Resetting?.Invoke();
        }

        // A prefab: a GameObject that is not in the scene (it never wakes, updates, collides or shows up in
        // FindObjectsByType), only cloned by Instantiate. Children parented under it are assets too.
        internal static GameObject NewPrefab(string name)
        {
            GameObject go = new GameObject(name);
            go.m_isAsset = true;
            return go;
        }

        internal static void RegisterGameObject(GameObject go)
        {
            s_objects.Add(go);
        }

        // A component has joined a GameObject: behaviours join the update list, engine parts register themselves.
        internal static void Attach(Component c)
        {
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
            c.Attached();
        }

        // ---- lifecycle ----

        private sealed class Messages
        {
            /// <summary>
            /// Only these six messages are looked up, so LateUpdate, FixedUpdate and the engine's
            /// other messages are never called in this stub.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, OnDisable, OnDestroy;
        }

        private static Messages MessagesOf(Type type)
        {
            Messages m;
            if (s_messages.TryGetValue(type, out m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
            };
            s_messages[type] = m;
            return m;
        }

        // The most derived parameterless instance method of that name, any visibility, declared below MonoBehaviour.
        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }

        // Runs a message; an exception is logged and the loop goes on, as in the engine.
        private static void Call(MethodInfo mi, MonoBehaviour target)
        {
            if (mi == null) return;
            try
            {
                // An IEnumerator Start is only invoked here, so its body never runs, while the
                // engine runs such a Start as a coroutine.
                mi.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // Brings the behaviours of go's subtree (or the one component only) in line with their state: Awake when first
        // live, OnEnable when live and enabled, OnDisable when no longer.
        internal static void RefreshLifecycle(GameObject go, Component only = null)
        {
            if (go == null || go.m_destroyed) return;
            if (only != null)
            {
                if (only is MonoBehaviour single) Refresh(single, go.IsLive);
                return;
            }
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            Gather(go, list);
            for (int i = 0; i < list.Count; i++)
                if (!list[i].m_destroyed && list[i].m_gameObject != null)
                    Refresh(list[i], list[i].m_gameObject.IsLive);
        }

        private static void Gather(GameObject go, List<MonoBehaviour> list)
        {
            foreach (Component c in go.m_components)
                if (c is MonoBehaviour mb) list.Add(mb);
            foreach (Transform child in go.m_transform.m_children.ToArray())
                Gather(child.m_gameObject, list);
        }

        private static void Refresh(MonoBehaviour mb, bool live)
        {
            Messages m = MessagesOf(mb.GetType());
            if (live)
            {
                if (!mb.m_awoken)
                {
                    mb.m_awoken = true;
                    Call(m.Awake, mb);
                    if (mb.m_destroyed || mb.m_gameObject == null || !mb.m_gameObject.IsLive) return;
                }
                if (mb.m_enabled && !mb.m_onEnableCalled)
                {
                    mb.m_onEnableCalled = true;
                    Call(m.OnEnable, mb);
                }
                else if (!mb.m_enabled && mb.m_onEnableCalled)
                {
                    mb.m_onEnableCalled = false;
                    Call(m.OnDisable, mb);
                }
            }
            else if (mb.m_onEnableCalled)
            {
                mb.m_onEnableCalled = false;
                Call(m.OnDisable, mb);
            }
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj)
        {
            s_pendingDestroy.Add(obj);
        }

        private static void FlushDestroyed()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in batch)
                    if (!o.m_destroyed) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                Erase(go, true);
            }
            else if (obj is Transform t)
            {
                // Destroying a Transform erases its whole GameObject in this stub, while the
                // engine refuses, logs an error and destroys nothing.
                if (t.m_gameObject != null) Erase(t.m_gameObject, true);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    Messages m = MessagesOf(mb.GetType());
                    if (mb.m_onEnableCalled) { mb.m_onEnableCalled = false; Call(m.OnDisable, mb); }
                    if (mb.m_awoken) Call(m.OnDestroy, mb);
                    s_dirtyBehaviours = true;
                }
                if (c.m_gameObject != null) c.m_gameObject.m_components.Remove(c);
                c.m_destroyed = true;
                c.Detached();
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        // Destroys a GameObject with its children: OnDisable for the whole subtree, then OnDestroy, then it is gone.
        private static void Erase(GameObject go, bool callMessages)
        {
            List<GameObject> subtree = new List<GameObject>();
            Subtree(go, subtree);
            if (callMessages)
            {
                foreach (GameObject g in subtree)
                    foreach (Component c in g.m_components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_onEnableCalled && !mb.m_destroyed)
                        {
                            mb.m_onEnableCalled = false;
                            Call(MessagesOf(mb.GetType()).OnDisable, mb);
                        }
                foreach (GameObject g in subtree)
                    foreach (Component c in g.m_components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed)
                            Call(MessagesOf(mb.GetType()).OnDestroy, mb);
            }
            Transform parent = go.m_transform.m_parent;
            if (parent != null) parent.m_children.Remove(go.m_transform);
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c.m_destroyed) continue;
                    c.m_destroyed = true;
                    c.Detached();
                }
                g.m_destroyed = true;
            }
            s_dirtyObjects = true;
            s_dirtyBehaviours = true;
        }

        private static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.m_transform.m_children)
                Subtree(child.m_gameObject, into);
        }

        private static void Compact()
        {
            if (s_dirtyObjects) s_objects.RemoveAll(delegate (GameObject g) { return g.m_destroyed; });
            if (s_dirtyBehaviours) s_behaviours.RemoveAll(delegate (MonoBehaviour b) { return b.m_destroyed; });
            s_dirtyObjects = false;
            s_dirtyBehaviours = false;
        }

        // ---- queries ----

        internal static List<T> FindAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in s_objects)
            {
                if (!go.IsLive) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.m_components)
                    if (c is T t && !c.m_destroyed) found.Add(t);
            }
            return found;
        }

        // Components of type T in go and below, depth first; inactive objects are skipped unless includeInactive.
        internal static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (includeInactive || go.activeInHierarchy)
                foreach (Component c in go.m_components)
                    if (c is T t && !c.m_destroyed)
                    {
                        into.Add(t);
                        if (firstOnly) return;
                    }
            foreach (Transform child in go.m_transform.m_children)
            {
                if (!includeInactive && !child.m_gameObject.m_activeSelf) continue;
                CollectInChildren(child.m_gameObject, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        // ---- cloning ----

        // Instantiate: a GameObject (or a component's GameObject) is cloned with its children; each component is a
        // shallow copy, with references into the cloned hierarchy pointed at the clones, arrays and lists copied, and
        // [Serializable] plain classes copied deeply (as the engine's serialisation would).
        internal static Object CloneObject(Object original, Transform parent, bool worldSpace, bool setPose, Vector3 position, Quaternion rotation)
        {
            if ((object)original == null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.m_gameObject;
            if (sourceGo == null)
            {
                // This copy is shallow, so reference fields are shared with the original (a
                // Material's float table is the same dictionary in both), while the engine's
                // Instantiate of such an asset gives an independent copy.
                Object copy = (Object)MemberwiseCloneOf(original);
                copy.m_instanceId = Object.NewInstanceId();
                copy.m_destroyed = false;
                copy.m_destroyPending = false;
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(sourceGo, map);
            clone.m_name = sourceGo.m_name + "(Clone)";
            foreach (KeyValuePair<Object, Object> kv in map)
                if (kv.Value is Component c && !(c is Transform))
                    Remap(c, map);

            Transform ct = clone.m_transform;
            Transform st = sourceGo.m_transform;
            if (setPose)
            {
                ct.m_localScale = st.m_localScale;
                if (parent != null) ct.SetParentRaw(parent);
                ct.position = position;
                ct.rotation = rotation;
            }
            else if (parent != null && !worldSpace)
            {
                ct.m_localPosition = st.m_localPosition;
                ct.m_localRotation = st.m_localRotation;
                ct.m_localScale = st.m_localScale;
                ct.SetParentRaw(parent);
            }
            else
            {
                Vector3 wp = st.position, ws = st.lossyScale;
                Quaternion wr = st.rotation;
                if (parent != null) ct.SetParentRaw(parent);
                ct.position = wp;
                ct.rotation = wr;
                ct.m_localScale = parent != null ? new Vector3(ws.x / NonZero(parent.lossyScale.x), ws.y / NonZero(parent.lossyScale.y), ws.z / NonZero(parent.lossyScale.z)) : ws;
            }

            foreach (Object o in map.Values)
                if (o is Component c && !(c is Transform)) Attach(c);
            RefreshLifecycle(clone);
            return map[original];
        }

        private static float NonZero(float f) { return f != 0f ? f : 1f; }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            Transform st = source.m_transform;
            // A copy of the same Transform type (a RectTransform stays one), detached and without children.
            Transform ct = (Transform)MemberwiseCloneOf(st);
            ct.m_instanceId = Object.NewInstanceId();
            ct.m_destroyed = false;
            ct.m_destroyPending = false;
            ct.m_parent = null;
            ct.m_children = new List<Transform>();
            GameObject go = new GameObject(source.m_name, ct);
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            map[st] = ct;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component copy = (Component)MemberwiseCloneOf(c);
                copy.m_instanceId = Object.NewInstanceId();
                copy.m_destroyed = false;
                copy.m_destroyPending = false;
                copy.m_gameObject = go;
                if (copy is MonoBehaviour mb)
                {
                    mb.m_awoken = false;
                    mb.m_onEnableCalled = false;
                    mb.m_started = false;
                }
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.m_children)
            {
                GameObject childCopy = CloneTree(child.m_gameObject, map);
                childCopy.m_transform.m_parent = ct;
                ct.m_children.Add(childCopy.m_transform);
            }
            return go;
        }

        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object MemberwiseCloneOf(object o) { return s_memberwiseClone.Invoke(o, null); }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        // The instance fields declared below the engine's own base classes.
        private static FieldInfo[] FieldsOf(Type type)
        {
            FieldInfo[] fields;
            if (s_fields.TryGetValue(type, out fields)) return fields;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    list.Add(f);
            fields = list.ToArray();
            s_fields[type] = fields;
            return fields;
        }

        private static void Remap(object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(target.GetType()))
            {
                if (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)) continue;
                object value = f.GetValue(target);
                object mapped = MapValue(value, map, 0);
                if (!ReferenceEquals(mapped, value)) f.SetValue(target, mapped);
            }
        }

        private static object MapValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || depth > 8) return value;
            if (value is Object o)
            {
                Object to;
                return map.TryGetValue(o, out to) ? to : value;
            }
            Type type = value.GetType();
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                if (!typeof(Object).IsAssignableFrom(element) && !IsSerializableClass(element)) return ((Array)value).Clone();
                Array src = (Array)value;
                Array copy = Array.CreateInstance(element, src.Length);
                for (int i = 0; i < src.Length; i++) copy.SetValue(MapValue(src.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                if (!typeof(Object).IsAssignableFrom(element) && !IsSerializableClass(element)) return Activator.CreateInstance(type, value);
                IList src = (IList)value;
                IList copy = (IList)Activator.CreateInstance(type, src.Count);
                foreach (object item in src) copy.Add(MapValue(item, map, depth + 1));
                return copy;
            }
            if (IsSerializableClass(type))
            {
                object copy = MemberwiseCloneOf(value);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)) continue;
                    object inner = f.GetValue(copy);
                    object mapped = MapValue(inner, map, depth + 1);
                    if (!ReferenceEquals(mapped, inner)) f.SetValue(copy, mapped);
                }
                return copy;
            }
            return value;
        }

        private static bool IsSerializableClass(Type type)
        {
            // Only [Serializable] classes outside any namespace are deep-copied and remapped, so
            // those in a namespace, and structs, keep their contents and any references into the
            // original hierarchy, while the engine's serialisation copies and remaps them
            // regardless of namespace.
            return type.IsClass && !typeof(Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type)
                && type.Namespace == null && type.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}
