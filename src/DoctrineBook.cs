using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RankAndFile;

/// <summary>
/// A doctrine the player wrote: the exact weapon, the exact armour and the spare magazines a
/// squad on it is issued. Edited in place by the squad panel's editor.
/// </summary>
public sealed class CustomDoctrine
{
    public string Id;
    public string Name;
    /// <summary>The WeaponDec's name, or null for none.</summary>
    public string Weapon;
    /// <summary>ApparelDec names, in the order the player ticked them.</summary>
    public List<string> Outfit = new List<string>();
    public int SpareMagazines;
}

/// <summary>
/// What a squad actually fights under: its built-in doctrine, or the custom one that stands in
/// for it (see <see cref="DoctrineResolver"/>).
/// </summary>
public sealed class EffectiveDoctrine
{
    public Doctrine Builtin;
    public CustomDoctrine Custom;

    public bool IsCustom => Custom != null;

    public string Name => IsCustom ? Custom.Name : DoctrineCatalog.Get(Builtin).Name;

    /// <summary>The picker's key: "b:&lt;ordinal&gt;" for a built-in, "c:&lt;id&gt;" for a custom.</summary>
    public string Key => IsCustom ? "c:" + Custom.Id : "b:" + ((int)Builtin).ToString(CultureInfo.InvariantCulture);

    public string Blurb => IsCustom
        ? "Written by hand: " + (string.IsNullOrEmpty(Custom.Weapon) ? "no weapon named" : Custom.Weapon)
          + ", " + Custom.Outfit.Count + " armour piece" + (Custom.Outfit.Count == 1 ? "" : "s")
          + ", " + SpareMagazines + " spare mag" + (SpareMagazines == 1 ? "" : "s") + "."
        : DoctrineCatalog.Get(Builtin).Blurb;

    public int SpareMagazines => IsCustom
        ? DoctrineBook.ClampMags(Custom.SpareMagazines)
        : DoctrineCatalog.Get(Builtin).SpareMagazines;
}

/// <summary>
/// The player's custom doctrines, by id ("cd1", "cd2", …). Pure, and it round-trips exactly:
/// saved in the "rankandfile.doctrines" slot, one doctrine per line.
/// </summary>
public sealed class DoctrineBook
{
    /// <summary>
    /// The first line of every save; Deserialize returns an empty book unless the first line,
    /// trimmed, equals this exactly.
    /// </summary>
    public const string Header = "rankandfile.doctrines.v1";
    public const int MaxSpareMagazines = 9;
    /// <summary>The editor's name box holds this many characters.</summary>
    public const int MaxNameLength = 24;

    private const char FS = '\u001F';
    private const char RS = '\u001E';

    private readonly Dictionary<string, CustomDoctrine> _byId = new Dictionary<string, CustomDoctrine>(StringComparer.Ordinal);
    /// <summary>Next id suffix to mint; Deserialize resets it past the highest "cdN" loaded.</summary>
    private int _seq = 1;

    public IEnumerable<CustomDoctrine> All => _byId.Values;
    public int Count => _byId.Count;

    public CustomDoctrine Create(string name, string weaponDecOrNull, int spareMagazines)
    {
        string id = "cd" + (_seq++).ToString(CultureInfo.InvariantCulture);
        var d = new CustomDoctrine
        {
            Id = id,
            Name = CleanName(name, "Doctrine " + id),
            Weapon = string.IsNullOrEmpty(weaponDecOrNull) ? null : weaponDecOrNull,
            SpareMagazines = ClampMags(spareMagazines)
        };
        _byId[id] = d;
        return d;
    }

    /// <summary>The doctrine with this id, or null.</summary>
    public CustomDoctrine Get(string id)
        => id != null && _byId.TryGetValue(id, out var d) ? d : null;

    public void Remove(string id)
    {
        if (id != null) _byId.Remove(id);
    }

    public static int ClampMags(int n) => n < 0 ? 0 : n > MaxSpareMagazines ? MaxSpareMagazines : n;

    /// <summary>
    /// A typed name trimmed, stripped of control characters and cut to the editor's length; an
    /// empty result keeps <paramref name="fallback"/>.
    /// </summary>
    public static string CleanName(string typed, string fallback)
    {
        var sb = new StringBuilder();
        foreach (char c in typed ?? "")
            if (!char.IsControl(c)) sb.Append(c);
        string s = sb.ToString().Trim();
        if (s.Length > MaxNameLength) s = s.Substring(0, MaxNameLength).TrimEnd();
        return s.Length == 0 ? fallback : s;
    }

    // ---- persistence: id FS name FS weapon FS spare mags FS outfit (RS-joined) ----

    public string Serialize()
    {
        var sb = new StringBuilder(128);
        sb.Append(Header).Append('\n');
        foreach (var d in _byId.Values)
        {
            sb.Append(Clean(d.Id)).Append(FS);
            sb.Append(Clean(d.Name)).Append(FS);
            sb.Append(Clean(d.Weapon)).Append(FS);
            sb.Append(ClampMags(d.SpareMagazines).ToString(CultureInfo.InvariantCulture)).Append(FS);
            for (int i = 0; i < d.Outfit.Count; i++) { if (i > 0) sb.Append(RS); sb.Append(Clean(d.Outfit[i])); }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Tolerant load: a missing or skewed header gives an empty book, a line without an
    /// id is dropped, and new ids resume after the highest "cdN" loaded.</summary>
    public static DoctrineBook Deserialize(string blob)
    {
        var book = new DoctrineBook();
        if (string.IsNullOrEmpty(blob)) return book;
        var lines = blob.Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != Header) return book;
        int maxSuffix = 0;
        for (int li = 1; li < lines.Length; li++)
        {
            var cols = lines[li].TrimEnd('\r').Split(FS);
            if (cols.Length < 4 || cols[0].Length == 0) continue;
            var d = new CustomDoctrine
            {
                Id = cols[0],
                Name = CleanName(cols[1], "Doctrine " + cols[0]),
                Weapon = cols[2].Length == 0 ? null : cols[2],
                SpareMagazines = ClampMags(int.TryParse(cols[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int m) ? m : 0)
            };
            if (cols.Length >= 5)
                foreach (var a in cols[4].Split(RS))
                    if (a.Length > 0 && !d.Outfit.Contains(a)) d.Outfit.Add(a);
            book._byId[d.Id] = d;
            if (d.Id.StartsWith("cd", StringComparison.Ordinal)
                && int.TryParse(d.Id.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > maxSuffix)
                maxSuffix = n;
        }
        book._seq = maxSuffix + 1;
        return book;
    }

    private static string Clean(string v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        var sb = new StringBuilder(v.Length);
        foreach (char c in v)                   // strip the reserved separators
            if (c != FS && c != RS && c != '\n' && c != '\r') sb.Append(c);
        return sb.ToString();
    }
}
