// Stand-in for UnityEngine: Resources (object lookup and built-in assets)
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        // Every object not destroyed: prefab assets and scene objects, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Object.s_live)
            {
                if (o is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + "|" + path;
            if (s_builtin.TryGetValue(key, out Object o) && o != null) return (T)o;
            T created = (T)Activator.CreateInstance(typeof(T), true);
            created.name = System.IO.Path.GetFileNameWithoutExtension(path);
            s_builtin[key] = created;
            return created;
        }
    }
}
