using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Tor
{
    /// <summary>
    /// How the node uses tor — bound from the <c>Jaw:Onion</c> section:
    ///
    /// <code>
    /// {
    ///   "Jaw": {
    ///     "Onion": {
    ///       "Mode": "both",
    ///       "LocalPort": 8080
    ///     },
    ///     "Tor": { "Path": "", "StartTimeout": "00:02:00" }
    ///   }
    /// }
    /// </code>
    ///
    /// <para>
    /// <b>Mode</b> is <c>clearnet</c> (the default — direct connections everywhere, no tor unless an onion
    /// address forces it), <c>onion</c> (every outbound connection goes through tor, and the node offers an
    /// onion service) or <c>both</c> (dial both worlds and offer an onion service).
    /// </para>
    /// <para>
    /// When tor is needed, an explicit <c>Path</c> is used; otherwise a bundled tor or the <c>tor</c> on the
    /// <c>PATH</c>.
    /// </para>
    /// </summary>
    public sealed record OnionOptions
    {
        /// <summary>Where you can connect from; see the type summary.</summary>
        public OnionMode Mode { get; init; } = OnionMode.Clearnet;

        /// <summary><c>Jaw:Tor:Path</c> — an explicit tor binary.</summary>
        public string? TorPath { get; init; }

        /// <summary>
        /// <c>Jaw:Onion:LocalPort</c> — the loopback port the node's HTTP listener is on, which tor forwards to.
        /// Usually leave it unset and the node's own listener is used.
        /// </summary>
        public int? LocalPort { get; init; }

        /// <summary><c>Jaw:Tor:StartTimeout</c> — how long tor gets to come up, and how long a connection waits for it.</summary>
        public TimeSpan StartTimeout { get; init; } = TimeSpan.FromMinutes(2);

        /// <summary>Whether an onion service is offered — true unless the node is purely clearnet.</summary>
        public bool Hosts => Mode is OnionMode.Onion or OnionMode.Both;

        /// <summary>Every outbound connection goes through tor.</summary>
        public bool EverythingThroughTor => Mode == OnionMode.Onion;

        /// <summary>Reads the options from an application's configuration (a missing section is fine).</summary>
        public static OnionOptions From(IConfiguration configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            // The defaults come from the property initialisers, so there is one place for the
            // clearnet mode and the two-minute timeout.
            OnionOptions defaults = new();

            // An explicit but unrecognised mode is a mistake, not a reason to quietly serve both
            // worlds (or neither).
            string? mode = configuration["Jaw:Onion:Mode"];
            OnionMode resolvedMode = defaults.Mode;

            // Enum.TryParse also accepts numeric strings such as "7" that name no member, so
            // IsDefined is what rejects them; a blank or missing value keeps the clearnet default
            // instead of throwing.
            if (!string.IsNullOrWhiteSpace(mode) && !(Enum.TryParse(mode.Trim(), ignoreCase: true, out resolvedMode) && Enum.IsDefined(resolvedMode)))
            {
                throw new InvalidOperationException($"Jaw:Onion:Mode must be clearnet, onion or both (got \"{mode}\").");
            }

            // A value that is not an integer at all throws from GetValue rather than being
            // ignored.
            int? localPort = configuration.GetValue<int?>("Jaw:Onion:LocalPort");

            return new OnionOptions
            {
                Mode = resolvedMode,
                TorPath = string.IsNullOrWhiteSpace(configuration["Jaw:Tor:Path"]) ? null : configuration["Jaw:Tor:Path"],
                LocalPort = localPort is > 0 and <= 65535 ? localPort : null,
                StartTimeout = configuration.GetValue("Jaw:Tor:StartTimeout", defaults.StartTimeout)
            };
        }
    }
}
