// Replaces the Dec definition library's XML loader. Reads <Decs> files: each child element is a
// dec whose element name is the simple name of a Dec subclass and whose decName attribute names
// it; child elements set the public fields/properties of the same name. References to other decs
// (by decName) resolve after every file is read; then [StaticReferences] classes are filled and
// every dec's PostLoad runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dec
{
    /// <summary>
    /// Loads decs from XML in two passes: each AddFile, AddString or AddDirectory call creates and
    /// registers decs at once and fills plain values, while every reference to another dec is
    /// queued as a closure in resolves, so a name may point to a dec in a file read later. Resolve
    /// runs and clears that queue and fills [StaticReferences] fields, and Finish then calls
    /// PostLoad on each dec in loaded. Problems go to Errors and the console instead of stopping
    /// the load, and a dec type is matched by its simple class name, taking the first type found
    /// when two share a name.
    /// </summary>
    public class Parser
    {
        readonly List<Dec> loaded = new();
        readonly List<Action> resolves = new();
        Dictionary<string, Type> decTypes;
        int decTypesFrom = -1;

        /// <summary>Problems met while loading (also printed); loading goes on past each one.</summary>
        public List<string> Errors { get; } = new();

        public void AddDirectory(string path)
        {
            if (!Directory.Exists(path)) { Error($"no directory {path}"); return; }
            foreach (var f in Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                AddFile(f);
        }

        public void AddFile(string path)
        {
            XDocument doc;
            try { doc = XDocument.Load(path, LoadOptions.SetLineInfo); }
            catch (Exception e) { Error($"{path}: {e.Message}"); return; }
            AddDocument(doc, path);
        }

        public void AddString(string xml, string where = "string")
        {
            try { AddDocument(XDocument.Parse(xml, LoadOptions.SetLineInfo), where); }
            catch (Exception e) { Error($"{where}: {e.Message}"); }
        }

        void AddDocument(XDocument doc, string where)
        {
            // Re-gathered when assemblies were loaded since (a mod's assembly brings its own types).
            int asmCount = AppDomain.CurrentDomain.GetAssemblies().Length;
            if (decTypes == null || asmCount != decTypesFrom)
            {
                decTypesFrom = asmCount;
                decTypes = Util.TypesDerivedFrom(typeof(Dec)).GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
            }
            foreach (var el in doc.Root.Elements())
            {
                var at = $"{where}:{((System.Xml.IXmlLineInfo)el).LineNumber}";
                if (!decTypes.TryGetValue(el.Name.LocalName, out var type)) { Error($"{at}: no dec type {el.Name.LocalName}"); continue; }
                var name = (string)el.Attribute("decName");
                if (string.IsNullOrEmpty(name)) { Error($"{at}: {type.Name} without decName"); continue; }
                Dec dec;
                try { dec = (Dec)Activator.CreateInstance(type, true); }
                catch (Exception e) { Error($"{at}: cannot make {type.Name}: {e.InnerException?.Message ?? e.Message}"); continue; }
                dec.DecName = name;
                Fill(dec, el, at);
                Database.Register(dec);
                loaded.Add(dec);
            }
        }

        /// <summary>
        /// Resolves the references read so far and fills the static references, so the decs can be
        /// used before PostLoad (the game builds its world from them while mods still load).
        /// </summary>
        public void Resolve()
        {
            foreach (var r in resolves)
            {
                try { r(); } catch (Exception e) { Error(e.Message); }
            }
            resolves.Clear();
            Database.FillStaticReferences(Errors);
        }

        /// <summary>Resolves, then runs PostLoad on every dec this parser read, in load order.</summary>
        public void Finish()
        {
            Resolve();
            foreach (var dec in loaded)
            {
                try { dec.PostLoad(); }
                catch (Exception e) { Error($"{dec.GetType().Name} {dec.DecName}: PostLoad threw {e.GetType().Name}: {e.Message}"); }
            }
            loaded.Clear();
        }

        void Error(string msg)
        {
            Errors.Add(msg);
            Console.WriteLine("[dec] error: " + msg);
        }

        // Sets each child element on the matching field or property of target.
        void Fill(object target, XElement el, string at)
        {
            var type = target.GetType();
            foreach (var child in el.Elements())
            {
                var name = child.Name.LocalName;
                var member = Util.Member(type, name);
                if (member == null) { Error($"{at}: {type.Name} has no field {name}"); continue; }
                var mtype = Util.MemberType(member);
                var cat = $"{at}/{name}";
                try
                {
                    if (typeof(Dec).IsAssignableFrom(mtype))
                    {
                        var refName = child.Value.Trim();
                        resolves.Add(() => Util.SetMember(member, target, Lookup(mtype, refName, cat)));
                    }
                    else Util.SetMember(member, target, Read(mtype, child, cat));
                }
                catch (Exception e) { Error($"{cat}: {e.Message}"); }
            }
        }

        Dec Lookup(Type type, string name, string at)
        {
            if (name.Length == 0) return null;
            var dec = Database.Get(type, name);
            if (dec == null) Error($"{at}: no {type.Name} named {name}");
            return dec;
        }

        // The value of an element for a member of the given type; dec references inside
        // collections are filled in by the resolve step.
        object Read(Type type, XElement el, string at)
        {
            if (Util.IsSimple(type)) return Util.Parse(el.Value.Trim(), type);
            if (type.IsArray)
            {
                var et = type.GetElementType();
                var items = el.Elements("li").ToList();
                var arr = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    int idx = i;
                    if (typeof(Dec).IsAssignableFrom(et)) { var n = items[i].Value.Trim(); resolves.Add(() => arr.SetValue(Lookup(et, n, at), idx)); }
                    else arr.SetValue(Read(et, items[i], at), i);
                }
                return arr;
            }
            if (Util.IsGeneric(type, typeof(Dictionary<,>)))
            {
                var args = type.GetGenericArguments();
                var dict = (IDictionary)Activator.CreateInstance(type);
                foreach (var item in el.Elements())
                {
                    var keyText = item.Name.LocalName;
                    bool decKey = typeof(Dec).IsAssignableFrom(args[0]), decVal = typeof(Dec).IsAssignableFrom(args[1]);
                    var valText = item.Value.Trim();
                    object val = decVal ? null : Read(args[1], item, at);
                    if (decKey || decVal)
                        resolves.Add(() =>
                        {
                            var k = decKey ? Lookup(args[0], keyText, at) : Util.Parse(keyText, args[0]);
                            if (k != null) dict[k] = decVal ? Lookup(args[1], valText, at) : val;
                        });
                    else dict[Util.Parse(keyText, args[0])] = val;
                }
                return dict;
            }
            if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
            {
                var et = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in el.Elements("li"))
                {
                    if (typeof(Dec).IsAssignableFrom(et)) { var n = item.Value.Trim(); resolves.Add(() => { var d = Lookup(et, n, at); if (d != null) list.Add(d); }); }
                    else list.Add(Read(et, item, at));
                }
                return list;
            }
            if (Util.IsGeneric(type, typeof(HashSet<>)))
            {
                var et = type.GetGenericArguments()[0];
                var set = Activator.CreateInstance(type);
                var add = type.GetMethod("Add");
                foreach (var item in el.Elements("li"))
                {
                    if (typeof(Dec).IsAssignableFrom(et)) { var n = item.Value.Trim(); resolves.Add(() => { var d = Lookup(et, n, at); if (d != null) add.Invoke(set, new object[] { d }); }); }
                    else add.Invoke(set, new[] { Read(et, item, at) });
                }
                return set;
            }
            // A struct written as text, e.g. "1, 0.5, 0" for a vector: its public fields in order.
            if (type.IsValueType && !el.HasElements) return Util.ParseStruct(el.Value.Trim(), type);
            // A nested object: class= picks a subclass by simple name.
            var cls = (string)el.Attribute("class");
            var actual = type;
            if (cls != null)
            {
                actual = Util.TypesDerivedFrom(type).FirstOrDefault(t => t.Name == cls || t.FullName == cls)
                    ?? throw new Exception($"no class {cls} derived from {type.Name}");
            }
            var obj = Activator.CreateInstance(actual, true);
            Fill(obj, el, at);
            return obj;
        }
    }

    // Shared by the parser and the recorder: member access and text forms of simple values.
    internal static class Util
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static MemberInfo Member(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Inst | BindingFlags.DeclaredOnly);
                if (f != null) return f;
                var p = t.GetProperty(name, Inst | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) return p;
            }
            return null;
        }

        public static Type MemberType(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;

        public static void SetMember(MemberInfo m, object target, object value)
        {
            if (m is FieldInfo f) f.SetValue(target, value);
            else ((PropertyInfo)m).SetValue(target, value);
        }

        public static bool IsGeneric(Type t, Type def) => t.IsGenericType && t.GetGenericTypeDefinition() == def;

        public static bool IsSimple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Type);
        }

        public static object Parse(string text, Type t)
        {
            var under = Nullable.GetUnderlyingType(t);
            if (under != null) { if (text.Length == 0) return null; t = under; }
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text);
            if (t == typeof(Type)) return FindType(text) ?? throw new Exception($"no type {text}");
            if (t == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        public static string Format(object v) => v switch
        {
            null => "",
            Type t => t.FullName,
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        public static object ParseStruct(string text, Type t)
        {
            var obj = Activator.CreateInstance(t);
            var parts = text.Trim('(', ')').Split(',');
            var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < fields.Length && i < parts.Length; i++)
                fields[i].SetValue(obj, Parse(parts[i].Trim(), fields[i].FieldType));
            return obj;
        }

        public static Type FindType(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(name, false);
                if (t != null) return t;
            }
            return null;
        }

        public static IEnumerable<Type> TypesDerivedFrom(Type b)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    if (!t.IsAbstract && b.IsAssignableFrom(t)) yield return t;
            }
        }
    }
}
