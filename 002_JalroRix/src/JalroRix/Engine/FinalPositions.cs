namespace JalroRix.Engine;

/// <summary>State of the final-positions prompt.</summary>
internal sealed class FinalPositionsState
{
    public bool TiebreakerUsed { get; set; }
    public bool ConfirmationRequired { get; set; }
    public bool Confirmed { get; set; }
    public FinalPositionTeam[] Teams { get; set; } = Array.Empty<FinalPositionTeam>();

    // The scoreboard the prompt was raised for.
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// Place is the team's position; CanOrder marks whether the host may set its order among tied
/// teams.
/// </summary>
internal sealed record FinalPositionTeam(
    string TeamId, int TeamNumber, string TeamName, int Score, int Place, bool CanOrder);

/// <summary>A request concerning the final positions of some teams.</summary>
internal sealed class FinalPositionsRequest
{
    /// <summary>Identifies the scoreboard the request was raised for.</summary>
    public string Signature { get; set; } = string.Empty;

    /// <summary>The teams the request concerns.</summary>
    public string[] TeamIds { get; set; } = Array.Empty<string>();
}
