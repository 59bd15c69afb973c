/*
 * Models a plugin's settings form as an ordered list of controls and reports a plugin's running
 * state.
 */
namespace RaldeTix.Services.Plugins;

public sealed record PluginUi(int SchemaVersion, IReadOnlyList<PluginControl> Controls)
{
    /// <summary>
    /// Returns the first control with this exact id, or null when none matches.
    /// </summary>
    public PluginControl? FindControl(string id) => Controls.FirstOrDefault(c => c.Id == id);

    /// <summary>Default values: each control keyed by its id.</summary>
    public IReadOnlyDictionary<string, object> DefaultValues()
    {
        // Ordinal keys are case-sensitive, and a repeated id keeps the later control's default.
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var c in Controls)
        {
            // Controls of any other type get no entry.
            switch (c.Type)
            {
                // A missing text default becomes an empty string.
                case PluginControlType.Input: d[c.Id] = c.DefaultInput ?? ""; break;
                case PluginControlType.Number: d[c.Id] = c.DefaultNumber; break;
                case PluginControlType.Toggle: d[c.Id] = c.DefaultToggle ?? false; break;
                case PluginControlType.Select: d[c.Id] = c.DefaultSelect; break;
            }
        }
        return d;
    }
}

public sealed record PluginRunStatus(
    bool IsRunningFlag,
    bool Persistent,
    bool ProcessAlive,
    bool LostContact,
    bool SessionConnected,
    string Detail);
