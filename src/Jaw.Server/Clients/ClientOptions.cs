using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Clients;

/// <summary>
/// Who the client door lets in; values come from the "Jaw:Clients" section and missing keys keep the initializer
/// defaults.
/// </summary>
public sealed record ClientOptions
{
    /// <summary><c>Jaw:Clients:MaxRegisteredUsers</c> — the most accounts this node is home to; a register past it is
    /// refused.</summary>
    public int MaxRegisteredUsers { get; init; } = 1000;

    /// <summary><c>Jaw:Clients:MaxConnectionsPerAddress</c> — open client sockets one source may hold.</summary>
    public int MaxConnectionsPerAddress { get; init; } = 16;

    /// <summary><c>Jaw:Clients:MaxConnectionsWithoutAddress</c> — open client sockets all sources the node can't name
    /// share (see <see cref="ClientAdmission.Unattributed"/>).</summary>
    public int MaxConnectionsWithoutAddress { get; init; } = 64;

    /// <summary><c>Jaw:Clients:MaxUnregisteredConnections</c> — open sessions, across every source, of devices no
    /// account here has on its device list.</summary>
    public int MaxUnregisteredConnections { get; init; } = 256;

    public static ClientOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        ClientOptions defaults = new();
        IConfigurationSection section = configuration.GetSection("Jaw:Clients");
        // Every cap is at least 0: a cap of 0 shuts that door.
        return new ClientOptions
        {
            MaxRegisteredUsers = Math.Max(0, section.GetValue("MaxRegisteredUsers", defaults.MaxRegisteredUsers)),
            MaxConnectionsPerAddress = Math.Max(0, section.GetValue("MaxConnectionsPerAddress", defaults.MaxConnectionsPerAddress)),
            MaxConnectionsWithoutAddress = Math.Max(0, section.GetValue("MaxConnectionsWithoutAddress", defaults.MaxConnectionsWithoutAddress)),
            MaxUnregisteredConnections = Math.Max(0, section.GetValue("MaxUnregisteredConnections", defaults.MaxUnregisteredConnections)),
        };
    }
}
