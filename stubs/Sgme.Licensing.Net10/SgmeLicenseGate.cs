// Stand-in for the Sgme.Licensing.Net10 licence library, whose licence server is not rebuilt
// here. It never grants a licence: a missing settings file is reported as the real gate reports
// it, and every other check is refused and ends the process.
namespace Sgme.Licensing.Net10;

public static class SgmeLicenseGate
{
    /// <summary>
    /// Throws FileNotFoundException when the settings file is not in the program folder;
    /// otherwise refuses the licence and ends the process with exit code 1.
    /// </summary>
    public static void CheckOrExit(string settingsFile)
    {
        string path = Path.Combine(AppContext.BaseDirectory, settingsFile);
        if (!File.Exists(path))
            throw new FileNotFoundException("The licence settings file is missing.", path);

        Console.Error.WriteLine("The licence server could not confirm a licence for this copy.");
        Environment.Exit(1);
    }
}
