namespace Jaw.Client.UI.Calls;

/// <summary>
/// The host system's own call screen (where it has one): calls are shown and answered there too.
/// Optional; settings offer it as one checkbox.
/// </summary>
public interface ISystemCalls
{
    /// <summary>Follows the calls of this service.</summary>
    void Attach(CallService calls);

    /// <summary>Whether calls show on the system's call screen.</summary>
    bool Enabled { get; set; }

    /// <summary>The setting's name.</summary>
    string Label { get; }

    /// <summary>What the setting does.</summary>
    string Description { get; }
}
