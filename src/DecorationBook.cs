using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RankAndFile;

/// <summary>
/// The persistent record the ceremonies read: the ribbons a soldier has earned,
/// the medals, the drill, the honours a squad has won. A plain value class in the
/// shape of <see cref="SquadRecord"/> — dictionaries keyed by the stable id the rest
/// of the mod already uses — no Godot type, no Ascent type. Serialization is a small
/// hand-rolled text format on purpose: a format the tests can hold by inspection is
/// worth the few lines.
/// </summary>
public sealed class DecorationBook
{
    /// <summary>The people, by stable pawn id.</summary>
    public readonly Dictionary<string, ServiceRecord> People =
        new Dictionary<string, ServiceRecord>(StringComparer.Ordinal);

    /// <summary>The squads, by stable squad id.</summary>
    public readonly Dictionary<string, SquadDecorations> Squads =
        new Dictionary<string, SquadDecorations>(StringComparer.Ordinal);

    /// <summary>Find-or-create the record for a pawn id (Ordinal, like every id map here).</summary>
    public ServiceRecord Person(string id)
    {
        // A null or empty id gets no record and returns null, so callers must check before writing
        // through it.
        if (string.IsNullOrEmpty(id)) return null;
        if (!People.TryGetValue(id, out var rec)) People[id] = rec = new ServiceRecord();
        return rec;
    }

    /// <summary>Find-or-create the record for a squad id.</summary>
    public SquadDecorations Squad(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (!Squads.TryGetValue(id, out var rec)) Squads[id] = rec = new SquadDecorations();
        return rec;
    }

    // ---- serialization -----------------------------------------------------

    /// <summary>
    /// Write the book as text. Every pawn id is rewritten through the optional
    /// mapping first; an id the mapping returns null or empty for is left out
    /// rather than mis-attached to someone else. Squad ids are written as they are.
    /// </summary>
    public string Serialize(Func<string, string> mapPawnId = null)
    {
        // The header line comes first because Deserialize reads nothing from a blob whose first
        // line is not exactly this header.
        var sb = new StringBuilder(Header).Append('\n');
        foreach (var kv in People)
        {
            var key = mapPawnId != null ? mapPawnId(kv.Key) : kv.Key;
            // A pawn the mapping cannot place is dropped from the file rather than written under a
            // wrong or empty id.
            if (string.IsNullOrEmpty(key)) continue;
            var r = kv.Value;
            // ribbons: name=count, medals: csv, both sorted so the file diffs cleanly
            sb.Append('P').Append(FS)
              .Append(Clean(key)).Append(FS)
              .Append(string.Join(";", r.Ribbons.OrderBy(x => x.Key, StringComparer.Ordinal)
                  .Select(x => Clean(x.Key) + "=" + x.Value)))
              .Append(FS)
              .Append(string.Join(",", r.Medals.OrderBy(x => x, StringComparer.Ordinal).Select(Clean)))
              .Append(FS).Append(r.CaptainEngagements.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(FS).Append(r.DrillFocus.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append('\n');
        }
        // Squad ids skip the pawn-id mapping, and honours keep their list order because their
        // order is the record.
        foreach (var kv in Squads)
        {
            var s = kv.Value;
            sb.Append('S').Append(FS).Append(Clean(kv.Key)).Append(FS)
              .Append(string.Join(",", s.Patches.OrderBy(x => x, StringComparer.Ordinal).Select(Clean)))
              .Append(FS).Append(s.UnbrokenEngagements.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(FS)
              .Append(string.Join(RS.ToString(), s.Honours.Select(
                  h => Clean(h.When).Replace("|", "/") + "|" + Clean(h.Name).Replace("|", "/")
                     + "|" + h.Friendly + "|" + h.Hostile)))
              .Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>The format header; a blob that does not start with it is not read.</summary>
    public const string Header = "rankandfile.decorations.v1";

    public static DecorationBook Deserialize(string blob,
        Func<string, string> mapPawnId = null)
    {
        var book = new DecorationBook();
        if (string.IsNullOrEmpty(blob)) return book;
        var lines = blob.Split('\n');
        // Anything without the header is treated as foreign and yields an empty book instead of
        // partial data.
        if (lines.Length == 0 || lines[0].Trim() != Header) return book;   // not ours
        for (int i = 1; i < lines.Length; i++)
        {
            var f = lines[i].Split(FS);
            // Lines with fewer than three fields, including the blank line after the final
            // newline, are skipped.
            if (f.Length < 3) continue;
            if (f[0] == "P" && f.Length >= 6)
            {
                var pid = mapPawnId != null ? mapPawnId(f[1]) : f[1];
                // The mapping can return null for an id it no longer knows, and that record is
                // dropped rather than attached to another pawn.
                if (string.IsNullOrEmpty(pid)) continue;   // a stale id: drop it, do not mis-attach
                var r = book.Person(pid);
                foreach (var part in f[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = part.IndexOf('=');
                    // Only a name with at least one character before the equals sign and a
                    // positive count is kept, so "=3" or "x=0" adds no ribbon.
                    if (eq > 0 && int.TryParse(part.Substring(eq + 1),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int n) && n > 0)
                        r.Ribbons[part.Substring(0, eq)] = n;
                }
                foreach (var m in f[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    r.Medals.Add(m);
                // A bad number leaves zero here, because TryParse writes its default on failure.
                int.TryParse(f[4], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out r.CaptainEngagements);
                // Drill focus is assigned only on a good parse, so a bad field keeps whatever the
                // new record started with.
                if (int.TryParse(f[5], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int dn))
                    r.DrillFocus = dn;
            }
            else if (f[0] == "S" && f.Length >= 5)
            {
                var s = book.Squad(f[1]);
                if (s == null) continue;
                foreach (var m in f[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    s.Patches.Add(m);
                int.TryParse(f[3], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out s.UnbrokenEngagements);
                foreach (var hs in f[4].Split(new[] { RS }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = hs.Split('|');
                    if (p.Length < 4) continue;
                    // These parse with the current culture, unlike the other counts, and a failed
                    // parse gives zero.
                    int.TryParse(p[2], out var fr); int.TryParse(p[3], out var ho);
                    s.Honours.Add(new BattleHonour { When = p[0], Name = p[1], Friendly = fr, Hostile = ho });
                }
            }
        }
        return book;
    }

    // delimiters; Clean strips both from every value written
    private const char FS = '\u001F';   // the unit separator, between fields
    private const char RS = '\u001E';   // the record separator, between honours

    /// <summary>
    /// Every delimiter either format level splits on is removed, so a value can never break a
    /// field, a ribbon pair or a medal list.
    /// </summary>
    private static string Clean(string v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        var sb = new StringBuilder(v.Length);
        foreach (var ch in v)
            if (ch != FS && ch != RS && ch != '\n' && ch != '\r' && ch != ';' && ch != ',' && ch != '=')
                sb.Append(ch);
        return sb.ToString();
    }
}
