namespace JalroRix.Engine;

/// <summary>One step of a mystery case: Kind is "", "evidence", "accusation" or "screen".</summary>
internal sealed record MysteryStep(string Kind, int Round, int Number, string Title);

/// <summary>One row of the question preview. For a case, the three wrong answers come first.</summary>
internal sealed record QuestionPreviewRow(
    string Question,
    string Category,
    string Answer1,
    string Answer2,
    string Answer3,
    string CorrectAnswer,
    bool IsBonus,
    bool HasImage,
    bool HasAudio,
    bool HasVideo,
    string Notes,
    string ImagePath,
    string SecondImagePath);

/// <summary>A media file the active game needs: where it is on the server and where it goes.</summary>
internal sealed record MediaReference(string RemoteFolder, string FileName, string LocalPath);

/// <summary>Progress of a transfer: Percent runs from 0 to 100.</summary>
internal sealed record TransferProgress(int Percent, string Status, string Detail);

internal sealed record ModernFtpItem(string Name, long Size, bool IsDirectory);

internal enum DownloadAuthorizationOutcome
{
    Accepted,
    UnknownCode,
    WrongDay,
    Expired
}

/// <summary>Set while a mystery case runs; scoring then stops treating every fifth question as a bonus.</summary>
internal static class MysteryMode
{
    internal static bool Active { get; set; }
}
