// Replaces the Dec definition library: the Dec base class that every definition derives from,
// the by-name databases the game and the mod look definitions up in, and the static-reference
// classes (`*DecOf`) filled from those databases once loading is finished.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dec
{
    /// <summary>A definition read from XML; found again by its DecName.</summary>
    public class Dec
    {
        public string DecName { get; set; }
        public string Label { get; set; }

        /// <summary>Called once on every dec after all files are read and references resolved.</summary>
        public virtual void PostLoad() { }

        public override string ToString() => DecName ?? base.ToString();
    }

    /// <summary>Lookups of loaded decs of type T (and of every type derived from T) by name.</summary>
    public static class Database<T> where T : Dec
    {
        public static T Get(string name) => Database.Get(typeof(T), name) as T;
        public static T[] List => Database.All(typeof(T)).Cast<T>().ToArray();
    }

    /// <summary>The store behind Database&lt;T&gt;: a dec is filed under its own type and each base type up to Dec.</summary>
    public static class Database
    {
        static readonly Dictionary<Type, List<Dec>> byType = new();
        static readonly Dictionary<Type, Dictionary<string, Dec>> byName = new();

        public static Dec Get(Type type, string name)
        {
            if (name == null) return null;
            return byName.TryGetValue(type, out var d) && d.TryGetValue(name, out var dec) ? dec : null;
        }

        public static IEnumerable<Dec> All(Type type) =>
            byType.TryGetValue(type, out var l) ? l : Enumerable.Empty<Dec>();

        /// <summary>Every dec loaded, in load order.</summary>
        public static IEnumerable<Dec> Everything => All(typeof(Dec));

        public static void Register(Dec dec)
        {
            // A second dec of the same root type and name replaces the first one.
            var root = RootType(dec.GetType());
            var old = Get(root, dec.DecName);
            if (old != null) Remove(old);
            for (var t = dec.GetType(); t != null && typeof(Dec).IsAssignableFrom(t); t = t.BaseType)
            {
                if (!byType.TryGetValue(t, out var list)) byType[t] = list = new List<Dec>();
                list.Add(dec);
                if (!byName.TryGetValue(t, out var names)) byName[t] = names = new Dictionary<string, Dec>(StringComparer.Ordinal);
                names[dec.DecName] = dec;
            }
        }

        static void Remove(Dec dec)
        {
            foreach (var l in byType.Values) l.Remove(dec);
            foreach (var n in byName.Values)
                if (n.TryGetValue(dec.DecName, out var d) && ReferenceEquals(d, dec)) n.Remove(dec.DecName);
        }

        /// <summary>The type just under Dec in the dec's ancestry: names are unique within it.</summary>
        static Type RootType(Type t)
        {
            while (t.BaseType != null && t.BaseType != typeof(Dec)) t = t.BaseType;
            return t;
        }

        /// <summary>Forgets every dec, so a fresh load can begin (each test boot starts clean).</summary>
        public static void Clear()
        {
            byType.Clear();
            byName.Clear();
        }

        /// <summary>Fills the public static Dec-typed fields of every [StaticReferences] class by field name.</summary>
        internal static void FillStaticReferences(List<string> errors)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.GetCustomAttribute<StaticReferencesAttribute>() == null) continue;
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (!typeof(Dec).IsAssignableFrom(f.FieldType)) continue;
                        var dec = Get(f.FieldType, f.Name);
                        if (dec == null) errors.Add($"{t.Name}.{f.Name}: no {f.FieldType.Name} named {f.Name}");
                        f.SetValue(null, dec);
                    }
                }
            }
        }
    }

    /// <summary>Marks a static class whose public static dec fields are filled by name after loading.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StaticReferencesAttribute : Attribute { }
}
