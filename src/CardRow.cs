namespace RankAndFile;

/// <summary>One row of a character card: a section header or a label/value pair.</summary>
public struct CardRow
{
    public string? Label;
    public string? Value;
    public CardTone Tone;
    public bool Header;

    /// <summary>
    /// Header rows carry no value and the default tone.
    /// </summary>
    public static CardRow H(string title)
    {
        return new CardRow { Label = title, Header = true };
    }

    public static CardRow R(string label, string value, CardTone tone = CardTone.Normal)
    {
        return new CardRow { Label = label, Value = value, Tone = tone };
    }
}
