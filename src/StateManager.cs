namespace VPNClient;

using System;
using System.IO;
using Newtonsoft.Json;

/// <summary>The last connection, as SingBoxManager saves it after a successful connect.</summary>
public class ConnectionState
{
    public bool IsConnected { get; set; }
    public string ConfigName { get; set; }
    public string ServerAddress { get; set; }
    public int ServerPort { get; set; }
    public DateTime LastConnected { get; set; }
    public string VlessUrl { get; set; }
    public string UUID { get; set; }
}

/// <summary>
/// Keeps the last connection as JSON in the client's data folder under LocalApplicationData.
/// </summary>
internal static class StateManager
{
    private static string StateFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VPN VIET NAM",
        "connection_state.json");

    public static void SaveState(ConnectionState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
        File.WriteAllText(StateFile, JsonConvert.SerializeObject(state, Formatting.Indented));
    }

    /// <summary>Null when there is no saved state or it cannot be read.</summary>
    public static ConnectionState LoadState()
    {
        try
        {
            return File.Exists(StateFile) ? JsonConvert.DeserializeObject<ConnectionState>(File.ReadAllText(StateFile)) : null;
        }
        catch
        {
            return null;
        }
    }

    public static void ClearState()
    {
        if (File.Exists(StateFile)) File.Delete(StateFile);
    }
}
