// Stand-in for UnityEngine: the copying behind Object.Instantiate
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private sealed class FieldPlan
        {
            public FieldInfo Field;
            public bool Plain;
        }

        // Returned by CopyValue for values a copy does not take over (delegates, iterator state,
        // coroutine handles): the clone keeps what its own constructor gave it.
        private static readonly object Skip = new object();

        private static readonly Dictionary<Type, FieldPlan[]> s_plans = new Dictionary<Type, FieldPlan[]>();
        private static readonly Dictionary<Type, bool> s_hasRefs = new Dictionary<Type, bool>();
        private static readonly Dictionary<Assembly, bool> s_deepAssemblies = new Dictionary<Assembly, bool>();

        private static readonly HashSet<Type> s_coreTypes = new HashSet<Type>
        {
            typeof(object), typeof(ValueType), typeof(Object), typeof(GameObject), typeof(Component), typeof(Behaviour),
            typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform),
        };

        // Clones the GameObject (or the GameObject owning the component) with its whole hierarchy as a new
        // root. With a position the root is placed there, otherwise it keeps the original's local values.
        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, bool asPrefab)
        {
            GameObject src = original as GameObject ?? ((Component)original).m_gameObject;
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<Component> sources = new List<Component>();
            GameObject root = CloneTree(src, map, sources);
            foreach (Component s in sources)
            {
                CopyFields(s, map[s], s.GetType(), map);
            }
            root.m_name = src.m_name + "(Clone)";
            root.m_isPrefabAsset = asPrefab;
            Transform rt = root.m_transform;
            if (position.HasValue)
            {
                rt.position = position.Value;
                rt.rotation = rotation.Value;
            }
            Engine.RefreshHierarchy(root);
            return (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<Component> sources)
        {
            GameObject go = new GameObject(src.m_name, true);
            go.m_activeSelf = src.m_activeSelf;
            go.m_layer = src.m_layer;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                Component cc = go.CreateComponent(c.GetType());
                go.m_components.Add(cc);
                if (c is Transform st)
                {
                    Transform t = (Transform)cc;
                    t.m_localPosition = st.m_localPosition;
                    t.m_localRotation = st.m_localRotation;
                    t.m_localScale = st.m_localScale;
                    go.m_transform = t;
                }
                if (c is Behaviour b) ((Behaviour)cc).m_enabled = b.m_enabled;
                map[c] = cc;
                sources.Add(c);
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                GameObject cg = CloneTree(child.m_gameObject, map, sources);
                cg.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cg.m_transform);
            }
            return go;
        }

        // Instantiate of an Object that is neither a GameObject nor a component: ScriptableObject, Mesh, Material...
        internal static Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object copy = (Object)CreateBlank(type);
            if (copy.m_instanceId == 0) copy.Register();
            map[original] = copy;
            CopyFields(original, copy, type, map);
            copy.m_name = original.m_name + "(Clone)";
            if (copy is ScriptableObject so) Engine.WakeScriptableObject(so);
            return copy;
        }

        private static object CreateBlank(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        private static FieldPlan[] GetPlan(Type type)
        {
            if (s_plans.TryGetValue(type, out FieldPlan[] plan)) return plan;
            List<FieldPlan> list = new List<FieldPlan>();
            for (Type t = type; t != null && !s_coreTypes.Contains(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field of the class and its bases, up to the engine's own
                    // types, is copied, private ones included, unless it is marked NonSerialized
                    // or holds a delegate. Unity's Instantiate copies only serialized fields,
                    // which are public fields or those marked SerializeField. In Unity, a private
                    // field without SerializeField keeps its initializer value in the clone.
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    list.Add(new FieldPlan { Field = f, Plain = IsPlain(f.FieldType) });
                }
            }
            plan = list.ToArray();
            s_plans[type] = plan;
            return plan;
        }

        private static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            foreach (FieldPlan p in GetPlan(type))
            {
                object v = p.Field.GetValue(src);
                if (!p.Plain)
                {
                    v = CopyValue(v, map);
                    if (v == Skip) continue;
                }
                p.Field.SetValue(dst, v);
            }
        }

        // Values copied as they are: primitives, enums, strings and structs holding no references.
        private static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t.IsPointer) return true;
            return t.IsValueType && !HasRefs(t);
        }

        private static bool HasRefs(Type t)
        {
            if (s_hasRefs.TryGetValue(t, out bool has)) return has;
            s_hasRefs[t] = false;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!IsPlain(f.FieldType))
                {
                    has = true;
                    break;
                }
            }
            s_hasRefs[t] = has;
            return has;
        }

        // Data classes from the stand-ins and from assemblies built on them are deep-copied; types from
        // other libraries (System, HarmonyLib, ...) are shared.
        private static bool IsDeepCopied(Type t)
        {
            Assembly a = t.Assembly;
            if (s_deepAssemblies.TryGetValue(a, out bool deep)) return deep;
            Assembly stubs = typeof(Object).Assembly;
            deep = a == stubs;
            if (!deep)
            {
                string stubsName = stubs.GetName().Name;
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                {
                    if (r.Name == stubsName) deep = true;
                }
            }
            s_deepAssemblies[a] = deep;
            return deep;
        }

        private static object CopyOrDefault(object v, Dictionary<object, object> map)
        {
            object c = CopyValue(v, map);
            return c == Skip ? null : c;
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out object mapped) ? mapped : uo;
            Type t = v.GetType();
            if (t.IsValueType)
            {
                // v is a fresh box of the struct, so its fields can be replaced in place.
                if (HasRefs(t)) CopyFields(v, v, t, map);
                return v;
            }
            if (v is string) return v;
            if (v is Delegate || v is Coroutine || v is WaitForSeconds || v is WaitUntil) return Skip;
            if (map.TryGetValue(v, out object done)) return done;
            if (t.IsArray)
            {
                Array a = (Array)v;
                Type et = t.GetElementType();
                // Multi-dimensional arrays are cloned shallowly, so the new array holds the
                // original's elements. Unity does not serialize such arrays, so its clones do not
                // get their contents.
                if (a.Rank != 1 || IsPlain(et))
                {
                    object shallow = a.Clone();
                    map[v] = shallow;
                    return shallow;
                }
                Array na = Array.CreateInstance(et, a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyOrDefault(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType)
            {
                Type def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    IList src = (IList)v;
                    IList nl = (IList)Activator.CreateInstance(t, src.Count);
                    map[v] = nl;
                    bool plain = IsPlain(t.GetGenericArguments()[0]);
                    foreach (object e in src) nl.Add(plain ? e : CopyOrDefault(e, map));
                    return nl;
                }
                // Dictionaries and hash sets are copied into the clone here. Unity does not
                // serialize either type, so in Unity the clone keeps only what the field
                // initializer gives it.
                if (def == typeof(Dictionary<,>))
                {
                    IDictionary src = (IDictionary)v;
                    object comparer = t.GetProperty("Comparer").GetValue(v);
                    IDictionary nd = (IDictionary)Activator.CreateInstance(t, comparer);
                    map[v] = nd;
                    foreach (DictionaryEntry e in src) nd[CopyOrDefault(e.Key, map)] = CopyOrDefault(e.Value, map);
                    return nd;
                }
                if (def == typeof(HashSet<>))
                {
                    object comparer = t.GetProperty("Comparer").GetValue(v);
                    object ns = Activator.CreateInstance(t, v, comparer);
                    map[v] = ns;
                    return ns;
                }
            }
            if (t.IsDefined(typeof(CompilerGeneratedAttribute), false)) return Skip;
            // An object whose class comes from another assembly is shared by the original and the
            // clone. Unity copies a plain class instance by value if its class is serializable and
            // does not copy it otherwise.
            if (!IsDeepCopied(t)) return v;
            object copy = CreateBlank(t);
            map[v] = copy;
            CopyFields(v, copy, t, map);
            return copy;
        }
    }
}
