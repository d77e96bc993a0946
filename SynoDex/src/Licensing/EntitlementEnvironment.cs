namespace SynoDex.Licensing;

/// <summary>
/// Identifies which tenant a desktop binds its JWT issuer and audience to.
/// Both sides must agree on this exactly; a Sandbox client refuses
/// entitlements the Production server signed (and vice versa) because the
/// strings it pins to do not match the producer's.
/// </summary>
internal sealed record EntitlementEnvironment
{
    /// <summary>
    /// Issuer and Audience are built from this name, so changing the literal changes which tokens
    /// this environment accepts.
    /// </summary>
    internal static readonly EntitlementEnvironment Sandbox = new("Sandbox");

    internal static readonly EntitlementEnvironment Production = new("Production");

    private readonly string _name;

    /// <summary>
    /// The constructor is private, so Sandbox and Production are the only instances and Parse can
    /// hand back the shared singletons.
    /// </summary>
    private EntitlementEnvironment(string name)
    {
        _name = name;
        // For example, Sandbox yields issuer "SynoDex.LicenseServer.Sandbox" and audience
        // "SynoDex.Desktop.Sandbox"; the whole string must match the token exactly.
        Issuer = "SynoDex.LicenseServer." + name;
        Audience = "SynoDex.Desktop." + name;
    }

    /// <summary>
    /// Gets the short name of this environment.
    /// </summary>
    internal string Name => _name;

    /// <summary>
    /// Gets the JWT issuer claim pinned to this environment.
    /// </summary>
    internal string Issuer { get; }

    /// <summary>
    /// Gets the JWT audience claim pinned to this environment.
    /// </summary>
    internal string Audience { get; }

    /// <summary>
    /// Resolves a configuration string to an environment.
    /// </summary>
    /// <param name="name">"Sandbox" or "Production".</param>
    /// <returns>The matching singleton, or null for any other value.</returns>
    internal static EntitlementEnvironment? Parse(string? name) => name switch
    {
        "Sandbox" => Sandbox,
        "Production" => Production,
        _ => null
    };
}
