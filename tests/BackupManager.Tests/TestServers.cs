/*
 * Reads server settings, where an environment variable takes precedence over the same name in
 * servers.env next to the test binaries.
 */
namespace BackupManager.Tests;

/// <summary>Addresses and accounts of the test servers: the environment, else tests/servers/servers.env.</summary>
internal static class TestServers
{
    /// <summary>
    /// The file is read once, when the class is first used. Lines without '=' or starting with '#'
    /// are skipped, and each line splits at its first '=', so "A=b=c" gives key A and value b=c.
    /// </summary>
    private static readonly Dictionary<string, string> EnvFile = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "servers.env"))
        .Where(line => line.Contains('=') && !line.StartsWith('#'))
        .Select(line => line.Split('=', 2))
        .ToDictionary(pair => pair[0], pair => pair[1]);

    /// <summary>
    /// A name missing from both sources throws KeyNotFoundException.
    /// </summary>
    public static string Get(string name) => Environment.GetEnvironmentVariable(name) ?? EnvFile[name];

    public static int Port(string name) => int.Parse(Get(name));
}
