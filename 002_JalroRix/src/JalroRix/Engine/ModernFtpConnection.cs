/*
 * Wraps one FluentFTP client that connects in the constructor, so every instance is already signed
 * in and stays usable until Dispose closes it. Failed downloads and appends surface as IOException
 * instead of a status value.
 */
using System.IO;
using System.Text;
using FluentFTP;

namespace JalroRix.Engine;

/// <summary>
/// One signed-in FTP session on the host a URL names, over FluentFTP's client.
/// </summary>
internal sealed class ModernFtpConnection : IDisposable
{
    private readonly FtpClient _client;

    internal ModernFtpConnection(string url, string user, string password)
    {
        // Only the host and port are taken from the URL; its path is read separately by
        // GetRemotePath. A URL with no explicit port gives the scheme's default, 21 for ftp.
        var address = new Uri(url);
        _client = new FtpClient(address.Host, user, password, address.Port);
        _client.Connect();
    }

    /// <summary>"ftp://host/themes/" gives "/themes/".</summary>
    internal static string GetRemotePath(string url) => Uri.UnescapeDataString(new Uri(url).AbsolutePath);

    internal ModernFtpItem[] GetListing(string folder) => _client.GetListing(folder)
        .Select(item => new ModernFtpItem(item.Name, item.Size, item.Type == FtpObjectType.Directory))
        .ToArray();

    internal void DownloadFile(string remotePath, string localPath)
    {
        if (_client.DownloadFile(localPath, remotePath) != FtpStatus.Success)
            throw new IOException($"{remotePath} could not be downloaded.");
    }

    internal Stream OpenRead(string remotePath) => _client.OpenRead(remotePath);

    internal void AppendText(string remotePath, string text)
    {
        // AddToEnd adds the UTF-8 bytes to the end of the remote file instead of replacing it.
        if (_client.UploadBytes(Encoding.UTF8.GetBytes(text), remotePath, FtpRemoteExists.AddToEnd) != FtpStatus.Success)
            throw new IOException($"{remotePath} could not be appended to.");
    }

    public void Dispose() => _client.Dispose();
}
