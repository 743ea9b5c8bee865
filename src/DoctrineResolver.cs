using System;

namespace RankAndFile;

/// <summary>
/// The resolver: which doctrine a squad actually fights under. The built-ins and the custom
/// choices resolve through one door. A squad without a custom order resolves to its builtin;
/// a custom doctrine id found in the book fills the Custom half.
/// </summary>
public static class DoctrineResolver
{
    public static EffectiveDoctrine Resolve(SquadRecord s, DoctrineBook book)
    {
        // A null squad resolves to builtin ordinal 0 with no custom.
        var e = new EffectiveDoctrine { Builtin = s?.Doctrine ?? 0 };
        if (s != null && !string.IsNullOrEmpty(s.CustomDoctrineId) && book != null)
            e.Custom = book.Get(s.CustomDoctrineId);
        return e;
    }

    /// <summary>The picker's key space: the built-ins first (catalog order), then the
    /// defined customs. Keys are self-typed ("b:2"/"c:&lt;id&gt;") so a custom can never
    /// collide with an enum ordinal.</summary>
    public static System.Collections.Generic.List<string> Keys(DoctrineBook book)
    {
        var keys = new System.Collections.Generic.List<string>();
        foreach (var d in DoctrineCatalog.All) keys.Add("b:" + (int)d.Doctrine);
        if (book != null)
            keys.AddRange(System.Linq.Enumerable.Select(book.All, d => "c:" + d.Id));
        return keys;
    }

    /// <summary>Step through the picker's keys by dir (+1/-1); an unknown current maps to the first key. Wraps both ways.</summary>
    public static string Step(string current, int dir, DoctrineBook book)
    {
        var keys = Keys(book);
        int i = keys.IndexOf(current);
        // An unknown or null current key lands on the first key rather than stepping from it.
        if (i < 0) return keys[0];
        int n = keys.Count;
        // Adding n before the second modulo keeps the index non-negative when stepping back from
        // 0, since C# % keeps the dividend's sign. With 5 keys, i=0 and dir=-1 gives (-1 % 5 + 5)
        // % 5 = 4.
        return keys[((i + Math.Sign(dir)) % n + n) % n];
    }

    /// <summary>Apply a picker key to a squad through the roster.</summary>
    public static bool Apply(SquadRoster roster, string squadId, string key)
    {
        // Three characters is the shortest key with a non-empty value after the two-character
        // prefix.
        if (roster == null || string.IsNullOrEmpty(key) || key.Length < 3) return false;
        // A "b:" key whose tail is not an integer does not return here and falls through to the
        // "c:" test, which fails, so Apply returns false.
        if (key.StartsWith("b:", StringComparison.Ordinal) && int.TryParse(key.Substring(2), out int b))
            return roster.SetDoctrine(squadId, DoctrineCatalog.Parse(b));
        return key.StartsWith("c:", StringComparison.Ordinal)
            && roster.SetCustomDoctrine(squadId, key.Substring(2));
    }
}
