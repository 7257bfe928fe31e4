using System.Globalization;
using System.Text;

namespace Jaw.Tor;

/// <summary>
/// What tor is asked for, as the text of its configuration file.
/// </summary>
public static class TorConfigFile
{
    /// <summary>
    /// Double quoting, with backslashes and quotes escaped, so a path
    /// holding either reaches tor unchanged.
    /// </summary>
    public static string Quote(string value) =>
        '"' + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + '"';

    /// <summary>
    /// The whole configuration, one directive per line.
    ///
    /// <list type="bullet">
    /// <item><c>SocksPort … IsolateDestAddr</c>: circuits are kept apart
    /// by destination.</item>
    /// <item><c>ClientOnly</c>: tor does not act as a relay.</item>
    /// <item><c>__OwningControllerProcess</c>: tor exits with this
    /// process.</item>
    /// <item><c>HiddenService…</c>: present only when an onion directory
    /// is given.</item>
    /// </list>
    /// </summary>
    public static string Build(
        string dataDirectory,
        int socksPort,
        int ownerProcessId,
        string? onionDirectory,
        int localPort,
        string? logFile = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);

        var text = new StringBuilder();

        // Lines end in a bare newline on every platform, so the file reads the same wherever it is
        // written.
        void Line(string line) => text.Append(line).Append('\n');

        Line("# Written by the Jaw node on every start (DESIGN §10.5). Edits are overwritten.");
        Line("DataDirectory " + Quote(dataDirectory));
        // The SOCKS port listens on loopback only, so only this machine reaches the proxy.
        Line($"SocksPort 127.0.0.1:{socksPort.ToString(CultureInfo.InvariantCulture)} IsolateDestAddr");
        Line("ClientOnly 1");
        Line("AvoidDiskWrites 1");
        Line(logFile is null ? "Log notice stdout" : "Log notice file " + Quote(logFile));
        Line($"__OwningControllerProcess {ownerProcessId.ToString(CultureInfo.InvariantCulture)}");
        // Empty GeoIP file names keep tor from looking for GeoIP databases that are not shipped.
        Line("GeoIPFile \"\"");
        Line("GeoIPv6File \"\"");

        if (onionDirectory is not null)
        {
            Line("HiddenServiceDir " + Quote(onionDirectory));
            // The onion service's port 80 is forwarded to the local port on loopback.
            Line($"HiddenServicePort 80 127.0.0.1:{localPort.ToString(CultureInfo.InvariantCulture)}");
            // Each circuit is held to 64 streams, and one going past that is closed rather than
            // left open.
            Line("HiddenServiceMaxStreams 64");
            Line("HiddenServiceMaxStreamsCloseCircuit 1");
            Line("HiddenServiceEnableIntroDoSDefense 1");
            Line("HiddenServicePoWDefensesEnabled 1");
        }

        return text.ToString();
    }
}
