using System.IO;

namespace JalroRix.Engine;

/// <summary>
/// Where the program keeps its files. Everything lives under Root, which is the program folder
/// unless it is set (FirstRunDatabaseSetup points it at the folder the program starts from).
/// </summary>
internal static class AppPaths
{
    internal static string Root { get; set; } = AppContext.BaseDirectory;

    // The media folders are the lower-case ones CasePackage extracts into.
    internal static string Images => Path.Combine(Root, "images");
    internal static string Audio => Path.Combine(Root, "audio");
    internal static string Video => Path.Combine(Root, "video");
    internal static string Printables => Path.Combine(Root, "printables");
    internal static string QuestionDatabase => Path.Combine(Root, "ActiveCase.db3");
    internal static string RuntimeDatabase => Path.Combine(Root, "db.db3");
    internal static string PreferencesFile => Path.Combine(Root, "preferences.json");
    internal static string TransferLog => Path.Combine(Root, "transfer.log");
    internal static string Results => Path.Combine(Root, "Results");
    internal static string PreGameSlides => Path.Combine(Root, "PreGameSlides");
}
