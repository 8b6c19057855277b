/*
 * Builds one text line for each download authorization attempt and appends it to a fixed file on
 * the FTP server. Any failure is swallowed and turned into a warning string. FormatLine maps the
 * outcome to a message, stamps the time and flattens each field onto one line. LocalAddresses
 * supplies the machine's IPv4 addresses.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace JalroRix.Engine;

/// <summary>Appends a line for each download authorization attempt to the
/// log file on the FTP server.</summary>
internal static class DownloadAuthorizationLog
{
    internal const string RemotePath = "/AuthorizationLog.txt";
    internal const string Warning =
        "The game download authorization monitor could not be updated. Please notify support.";

    /// <summary>
    /// Returns null on success and Warning on any exception, so a failed log write never stops the
    /// caller.
    /// </summary>
    internal static string? TryRecord(ModernFtpConnection ftp, DateTime timestamp, string code,
        string user, DownloadAuthorizationOutcome outcome)
    {
        try
        {
            // The record is wrapped in CRLF on both sides, so it starts on its own line even when
            // the remote file lacks a trailing newline.
            ftp.AppendText(RemotePath, "\r\n" + FormatLine(
                timestamp, code, user, outcome, Environment.MachineName, LocalAddresses()) + "\r\n");
            return null;
        }
        catch
        {
            return Warning;
        }
    }

    internal static string FormatLine(DateTime timestamp, string code, string user,
        DownloadAuthorizationOutcome outcome, string machine, string addresses)
    {
        // An outcome other than these four throws, and TryRecord turns that into the Warning.
        var result = outcome switch
        {
            DownloadAuthorizationOutcome.Accepted => "User passed authentication.",
            DownloadAuthorizationOutcome.UnknownCode =>
                "Code27 User tried to authenticate using a code which did not match.",
            DownloadAuthorizationOutcome.WrongDay => "Code19 User failed the 'day of week' check.",
            DownloadAuthorizationOutcome.Expired =>
                "Code12 User failed authentication due to an expired or invalid expiry date.",
            _ => throw new ArgumentOutOfRangeException(nameof(outcome)),
        };
        // The invariant culture keeps the digits and the AM/PM marker the same on every machine
        // locale.
        return $"DalveBex Trivia {timestamp.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture)} {result} " +
               $"User: {Clean(user)} Code: {Clean(code)} PCName: {Clean(machine)} IPs: {Clean(addresses)}";
    }

    /// <summary>
    /// Null becomes empty, and CR, LF and tab become spaces, so a typed-in value cannot split the
    /// record across lines.
    /// </summary>
    private static string Clean(string value)
        => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();

    private static string LocalAddresses()
    {
        try
        {
            // Only IPv4 addresses of interfaces that are up, without duplicates and joined by
            // spaces. Any failure yields an empty string so the line is still written.
            return string.Join(" ", NetworkInterface.GetAllNetworkInterfaces()
                .Where(network => network.OperationalStatus == OperationalStatus.Up)
                .SelectMany(network => network.GetIPProperties().UnicastAddresses)
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => address.Address.ToString()).Distinct());
        }
        catch
        {
            return string.Empty;
        }
    }
}
