namespace JalroRix.New;

/// <summary>The live question's flags that scoring reads, set by GameEngine as questions load.</summary>
internal sealed class Main
{
    public bool BonusQuestion { get; set; }
    public bool BonusScoring { get; set; }
    public bool TiebreakerQuestion { get; set; }
    public int CurrentRound { get; set; }
    public LegacyLabel Label_round_dalvebex { get; } = new();
}

/// <summary>The round label's text, without a UI control behind it.</summary>
internal sealed class LegacyLabel
{
    public string Text { get; set; } = string.Empty;
}
