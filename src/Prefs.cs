using System.Text.Json.Serialization;

namespace QuataRa
{
    /// <summary>User preferences mirrored from the daemon.</summary>
    public sealed class Prefs
    {
        /// <summary>True when the mesh should come up when the app launches.</summary>
        [JsonPropertyName("connect_on_start")] public bool ConnectOnStart { get; set; } = true;

        /// <summary>The local SOCKS5 listen address (<c>host:port</c>).
        /// Clients use it to reach peers.</summary>
        [JsonPropertyName("socks")] public string Socks { get; set; } = "127.0.0.1:1055";
    }
}
