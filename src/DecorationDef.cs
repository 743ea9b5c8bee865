namespace RankAndFile;

/// <summary>A decoration in the catalog — a citation kind with a name, the act it is issued for,
/// its effect and its ribbon.</summary>
public sealed class DecorationDef
{
    public string Id;
    public string Name;
    public string Criterion;      // the cited act
    public string Effect;         // the mechanical kind
    public AwardKind Kind;
    /// <summary>
    /// Each stripe pairs a hex colour with its relative width in the ribbon.
    /// </summary>
    public (string Hex, int Weight)[] Stripes; // weighted ribbon stripes
    public string Pendant;
    public string Metal;
    /// <summary>
    /// Only meaningful when Kind is the Discipline award kind.
    /// </summary>
    public double Discipline;     // for Discipline kind
}
