using System;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Text;
using Godot;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace RankAndFile;

/// <summary>Mine the game's decs for facts a port needs and the docs do not say.</summary>
internal static class DevDump
{
    /// <summary>The field listing of one dec and everything it points at (bounded).</summary>
    internal static void Dec(string typeName, string decName)
    {
        // The dec type is found by short name within the game's assembly; if two types shared a
        // name, the first one found is used.
        var t = typeof(ItemDec).Assembly.GetTypes()
            .FirstOrDefault(x => x.Name == typeName && typeof(Dec.Dec).IsAssignableFrom(x));
        if (t == null)
        {
            Log.Warn("[dump] no dec type " + typeName);
            return;
        }
        // Database<T>.Get is generic, so the method is closed over the runtime type and called
        // through reflection.
        var getm = typeof(Dec.Database<>).MakeGenericType(t).GetMethod("Get",
            BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
        var dec = getm?.Invoke(null, new object[] { decName });
        if (dec == null)
        {
            Log.Warn("[dump] no " + typeName + " named " + decName);
            return;
        }
        var sb = new StringBuilder();
        // Nesting stops at depth 4, which keeps cyclic or deep object graphs from running without
        // end.
        Write(sb, dec, 0, 4);
        Log.Info("[dump] " + typeName + " " + decName + ":\n" + sb);

        // For an item drawn by a mesh renderer, its material: what the
        // game's shaders are called and which parameters they take.
        if (dec is ItemDec it && it.Renderer is MeshRendererProps rp)
            Material(rp.Material, decName);
    }

    /// <summary>Every crafting station and what it produces.</summary>
    internal static void Stations()
    {
        foreach (var s in global::Dec.Database<CraftingStationDec>.List)
        {
            var made = s.Craftables.Select(c => c?.DecName);
            Log.Info("[dump] station " + s.DecName + ": " + string.Join(", ", made));
        }
    }

    /// <summary>
    /// A material and the shader behind it, named: a ShaderMaterial's uniforms and
    /// their current values, plus a BaseMaterial3D's albedo colour and texture —
    /// enough to know which channels a style can actually move on an item the world draws.
    /// </summary>
    private static void Material(Material m, string who)
    {
        if (m == null) { Log.Info("[dump] " + who + " material: none"); return; }
        var sb = new StringBuilder("[dump] " + who + " material " + m.GetType().Name
            + " path=" + m.ResourcePath);
        // a ShaderMaterial names its shader's uniforms and their values
        if (m is ShaderMaterial shm && shm.Shader != null)
        {
            foreach (Variant u in shm.Shader.GetShaderUniformList())
            {
                // Each uniform is a Godot dictionary, and its "name" entry is what is used to look
                // up the current parameter value.
                var u2 = (Godot.Collections.Dictionary)u;
                sb.Append("\n  uniform ").Append(u2["name"])
                  .Append(" = ").Append(shm.GetShaderParameter((StringName)(string)u2["name"]));
            }
        }
        // a BaseMaterial3D: its colour and its texture are the channel facts
        if (m is BaseMaterial3D bm)
        {
            sb.Append(" albedo=").Append(bm.AlbedoColor)
              .Append(" tex=").Append(bm.AlbedoTexture?.ResourcePath);
        }
        // A material can chain a further pass, and only that pass's type is logged.
        sb.Append(" next_pass=").Append(m.NextPass?.GetType().Name);
        Log.Info(sb.ToString());
    }

    private static void Write(StringBuilder sb, object o, int depth, int max)
    {
        string ind = new string(' ', depth * 2 + 2);
        foreach (var fld in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // The auto-property backing field for DecName is skipped because Short already prints
            // the name.
            if (fld.Name.Contains("k__BackingField") && fld.Name.Contains("DecName")) continue;
            object v;
            // A field that throws when read is left out, so one bad field does not stop the dump.
            try { v = fld.GetValue(o); } catch { continue; }
            sb.Append(ind).Append(fld.Name).Append(" = ").Append(Short(v)).Append('\n');
            if (v == null || depth >= max) continue;
            // Decs, strings, primitives and Godot objects are printed in one line and never
            // expanded, which avoids walking into other decs or the scene tree.
            if (v is Dec.Dec || v is string || v.GetType().IsPrimitive || v is GodotObject) continue;
            if (v is IDictionary dict)
            {
                foreach (DictionaryEntry e in dict)
                    sb.Append(ind).Append("  [").Append(Short(e.Key)).Append("] = ").Append(Short(e.Value)).Append('\n');
                continue;
            }
            if (v is IEnumerable en)
            {
                foreach (var e in en)
                {
                    sb.Append(ind).Append("  - ").Append(Short(e)).Append('\n');
                    // Collection items go two levels deeper, so lists reach the depth cap sooner
                    // than plain fields do.
                    if (e != null && !(e is Dec.Dec) && !e.GetType().IsPrimitive && !(e is string))
                        Write(sb, e, depth + 2, max);
                }
                continue;
            }
            if (v.GetType().IsClass) Write(sb, v, depth + 1, max);
        }
    }

    private static string Short(object v)
    {
        if (v == null) return "null";
        if (v is Dec.Dec d) return d.GetType().Name + ":" + d.DecName;
        if (v is Resource r) return r.GetType().Name + "(" + r.ResourcePath + ")";
        return v.ToString();
    }
}
