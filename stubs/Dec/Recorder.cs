// Replaces the Dec definition library's Recorder: the two-way serializer that a recordable class
// drives from its `Record(Recorder recorder)` method, the same method writing and reading. Values
// go to labelled XML elements: simple values as text, decs by DecName, lists/arrays/sets as <li>,
// dictionaries as <li><key/><value/></li>, other objects through their own Record method. Through
// Shared() a class instance is written once per document and every later mention is a reference
// to it, so on reading all mentions come back as the same instance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;

namespace Dec
{
    /// <summary>
    /// Writes a value tree into a Record root holding a data element and a refs element, and reads
    /// it back. One RecordSession per call holds the purpose and, through Shared(), the id table
    /// that makes each shared class instance appear once under refs. A class takes part by
    /// declaring an instance method Record(Recorder), found by reflection on the class or a base
    /// class; a struct without one is written field by field, and a class without one is written
    /// with no content. On reading, a label missing from the document leaves the field unchanged.
    /// </summary>
    public abstract class Recorder
    {
        public enum Direction { Read, Write }

        /// <summary>Why a document is recorded: ControlState is the record of a saved game.</summary>
        public enum Purpose { Serialization, ControlState }

        public abstract Direction Mode { get; }
        public abstract Purpose Intent { get; }

        /// <summary>A recorder on the same element whose class instances are recorded as shared references.</summary>
        public abstract Recorder Shared();

        public abstract void Record<T>(ref T value, string label);

        /// <summary>The XML text of target; context may be a Purpose (Serialization when absent).</summary>
        public static string Write<T>(T target, bool pretty = false, object context = null)
        {
            var s = new RecordSession(context is Purpose p ? p : Purpose.Serialization);
            var data = new XElement("data");
            s.WriteValue(data, typeof(T), target, false);
            var refs = new XElement("refs");
            // Shared instances are written after the data, each once; writing one may queue more.
            while (s.Pending.Count > 0)
            {
                var (obj, el) = s.Pending.Dequeue();
                s.WriteBody(el, obj);
                refs.Add(el);
            }
            var root = new XElement("Record", new XAttribute("intent", s.Intent), data, refs);
            return root.ToString(pretty ? SaveOptions.None : SaveOptions.DisableFormatting);
        }

        /// <summary>Reads what Write wrote, into a new T; the purpose is the one written unless context gives one.</summary>
        public static T Read<T>(string xml, object context = null)
        {
            var root = XElement.Parse(xml);
            var intent = context is Purpose p ? p : Enum.TryParse<Purpose>((string)root.Attribute("intent"), out var w) ? w : Purpose.Serialization;
            var s = new RecordSession(intent) { Refs = root.Element("refs") };
            return (T)s.ReadValue(root.Element("data"), typeof(T));
        }
    }

    internal sealed class XmlRecorder : Recorder
    {
        readonly RecordSession session;
        readonly XElement node;
        readonly bool shared;

        public XmlRecorder(RecordSession session, XElement node, bool shared)
        {
            this.session = session; this.node = node; this.shared = shared;
        }

        public override Direction Mode => session.Writing ? Direction.Write : Direction.Read;
        public override Purpose Intent => session.Intent;
        public override Recorder Shared() => new XmlRecorder(session, node, true);

        public override void Record<T>(ref T value, string label)
        {
            var name = XmlConvert.EncodeLocalName(label);
            if (session.Writing)
            {
                var el = new XElement(name);
                session.WriteValue(el, typeof(T), value, shared);
                node.Add(el);
                return;
            }
            // A label the document lacks leaves the value as it is.
            var found = node.Element(name);
            if (found != null) value = (T)session.ReadValue(found, typeof(T));
        }
    }

    internal sealed class RecordSession
    {
        public readonly Recorder.Purpose Intent;
        public bool Writing => Refs == null;
        public XElement Refs;
        public readonly Queue<(object, XElement)> Pending = new();
        readonly Dictionary<object, int> ids = new(ReferenceEqualityComparer.Instance);
        readonly Dictionary<string, object> byId = new(StringComparer.Ordinal);

        public RecordSession(Recorder.Purpose intent) { Intent = intent; }

        public void WriteValue(XElement el, Type declared, object value, bool shared)
        {
            if (value == null) { el.SetAttributeValue("null", "true"); return; }
            var type = value.GetType();
            if (type != declared && !Util.IsSimple(declared)) el.SetAttributeValue("class", type.FullName);
            if (Util.IsSimple(type))
            {
                var text = Util.Format(value);
                // Text that XML cannot hold (control characters) is kept as base64.
                if (text.All(XmlConvert.IsXmlChar)) el.Value = text;
                else { el.SetAttributeValue("encoding", "base64"); el.Value = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)); }
                return;
            }
            if (value is Dec dec) { el.Value = dec.DecName ?? ""; return; }
            if (value is IDictionary dict)
            {
                var args = type.IsGenericType ? type.GetGenericArguments() : new[] { typeof(object), typeof(object) };
                foreach (DictionaryEntry kv in dict)
                {
                    XElement k = new("key"), v = new("value");
                    WriteValue(k, args[0], kv.Key, shared);
                    WriteValue(v, args[1], kv.Value, shared);
                    el.Add(new XElement("li", k, v));
                }
                return;
            }
            if (value is IEnumerable seq)
            {
                var et = ElementType(type);
                foreach (var item in seq)
                {
                    var li = new XElement("li");
                    WriteValue(li, et, item, shared);
                    el.Add(li);
                }
                return;
            }
            if (shared && !type.IsValueType)
            {
                if (!ids.TryGetValue(value, out var id))
                {
                    ids[value] = id = ids.Count;
                    Pending.Enqueue((value, new XElement("ref", new XAttribute("id", id), new XAttribute("class", type.FullName))));
                }
                el.RemoveAttributes();
                el.SetAttributeValue("ref", id);
                return;
            }
            WriteBody(el, value);
        }

        // An object's content: its own Record method, or for a struct without one its public fields.
        public void WriteBody(XElement el, object value)
        {
            var rec = RecordMethod(value.GetType());
            if (rec != null) { rec.Invoke(value, new object[] { new XmlRecorder(this, el, false) }); return; }
            if (!value.GetType().IsValueType) return;
            foreach (var f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var c = new XElement(f.Name);
                WriteValue(c, f.FieldType, f.GetValue(value), false);
                el.Add(c);
            }
        }

        public object ReadValue(XElement el, Type declared)
        {
            if ((string)el.Attribute("null") == "true") return declared.IsValueType ? Activator.CreateInstance(declared) : null;
            var refId = (string)el.Attribute("ref");
            if (refId != null) return SharedInstance(refId);
            var cls = (string)el.Attribute("class");
            var type = cls != null ? Util.FindType(cls) ?? throw new Exception($"no type {cls}") : declared;
            if (Util.IsSimple(type))
                return Util.Parse((string)el.Attribute("encoding") == "base64" ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(el.Value)) : el.Value, type);
            if (typeof(Dec).IsAssignableFrom(type)) return el.Value.Length == 0 ? null : Database.Get(type, el.Value);
            if (type.IsArray)
            {
                var items = el.Elements("li").Select(li => ReadValue(li, type.GetElementType())).ToList();
                var arr = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                var args = type.GetGenericArguments();
                var dict = (IDictionary)Activator.CreateInstance(type);
                foreach (var li in el.Elements("li"))
                    dict[ReadValue(li.Element("key"), args[0])] = ReadValue(li.Element("value"), args[1]);
                return dict;
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var li in el.Elements("li")) list.Add(ReadValue(li, ElementType(type)));
                return list;
            }
            if (Util.IsGeneric(type, typeof(HashSet<>)))
            {
                var set = Activator.CreateInstance(type);
                var add = type.GetMethod("Add");
                foreach (var li in el.Elements("li")) add.Invoke(set, new[] { ReadValue(li, ElementType(type)) });
                return set;
            }
            var obj = Create(type);
            return ReadBody(el, obj);
        }

        object ReadBody(XElement el, object obj)
        {
            var type = obj.GetType();
            var rec = RecordMethod(type);
            if (rec != null) { rec.Invoke(obj, new object[] { new XmlRecorder(this, el, false) }); return obj; }
            if (!type.IsValueType) return obj;
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var c = el.Element(f.Name);
                if (c != null) f.SetValue(obj, ReadValue(c, f.FieldType));
            }
            return obj;
        }

        // A shared instance is made and registered before its content is read, so cycles close.
        object SharedInstance(string id)
        {
            if (byId.TryGetValue(id, out var known)) return known;
            var el = Refs.Elements("ref").FirstOrDefault(r => (string)r.Attribute("id") == id)
                ?? throw new Exception($"no shared reference {id}");
            var cls = (string)el.Attribute("class");
            var obj = Create(Util.FindType(cls) ?? throw new Exception($"no type {cls}"));
            byId[id] = obj;
            return ReadBody(el, obj);
        }

        static object Create(Type t)
        {
            if (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null)
                return Activator.CreateInstance(t, true);
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            var en = t.GetInterfaces().Append(t).FirstOrDefault(i => Util.IsGeneric(i, typeof(IEnumerable<>)));
            return en != null ? en.GetGenericArguments()[0] : typeof(object);
        }

        static MethodInfo RecordMethod(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var m = t.GetMethod("Record", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(Recorder) }, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}
