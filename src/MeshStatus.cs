using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;
using System;

namespace QuataRa
{
    /// <summary>
    /// The full status snapshot the daemon hands every UI on each change.
    /// </summary>
    /// <param name="Version">Bumped on each change; lets a UI skip redundant updates.</param>
    /// <param name="State"><c>signed-out | signing-in | connecting | connected | stopping</c>.</param>
    /// <param name="Login">Present only while <c>State == "signing-in"</c>.</param>
    /// <param name="Self">Present once signed in.</param>
    /// <param name="Peers">Absent while signed out; may be empty when signed in.</param>
    /// <param name="Error">Non-empty when something is wrong.</param>
    /// <param name="Prefs">The daemon's view of user preferences.</param>
    /// <param name="Socks">The local SOCKS5 listen address (<c>host:port</c>); clients connect here.</param>
    /// <param name="Port">The actually-bound SOCKS5 port. Only differs from the
    /// configured one when that port was taken by another app at startup and the
    /// daemon slid up to the next free one — when it differs,
    /// <c>socks</c> (which still names the configured port) is stale and this is
    /// the port to use instead.</param>
    /// <param name="Dashboard">This node's own web UI address.
    /// Non-empty while connected; empty when signed out or offline.</param>
    /// <param name="AppVersion">The daemon's application version.</param>
    public sealed record MeshStatus(
        [property: JsonPropertyName("version")]     long Version,
        [property: JsonPropertyName("state")]       string State,
        [property: JsonPropertyName("login")]       LoginInfo? Login,
        [property: JsonPropertyName("self")]        SelfInfo? Self,
        [property: JsonPropertyName("peers")]       List<PeerInfo>? Peers,
        [property: JsonPropertyName("error")]       string Error,
        [property: JsonPropertyName("prefs")]       Prefs Prefs,
        [property: JsonPropertyName("socks")]       string Socks,
        [property: JsonPropertyName("port")]        int? Port,
        [property: JsonPropertyName("dashboard")]   string? Dashboard,
        [property: JsonPropertyName("app_version")] string? AppVersion)
    {
        /// <summary>True once signed in (not while signed out or signing in).</summary>
        public bool IsSignedIn => State is not ("signed-out" or "signing-in");

        /// <summary>True when the mesh is up or coming up.</summary>
        public bool IsOn => State is "connected" or "connecting";

    }

    /// <summary>An in-progress browser login (while <c>signing-in</c>).</summary>
    /// <param name="Url">The URL to open for the user to authenticate.</param>
    /// <param name="Code">A short code, if the flow has one.</param>
    public sealed record LoginInfo(
        [property: JsonPropertyName("url")]  string Url,
        [property: JsonPropertyName("code")] string? Code);

    /// <summary>This device's place on the mesh.</summary>
    /// <param name="Id">The node id.</param>
    /// <param name="Name">The device name on the mesh.</param>
    /// <param name="Addresses">Assigned IPs, e.g. <c>["100.64.0.9"]</c>.</param>
    public sealed record SelfInfo(
        [property: JsonPropertyName("id")]        string Id,
        [property: JsonPropertyName("name")]      string Name,
        [property: JsonPropertyName("addresses")] List<string>? Addresses);

    /// <summary>One other device on the mesh.</summary>
    /// <param name="Id">The node id.</param>
    /// <param name="Name">The device name.</param>
    /// <param name="Os">e.g. <c>"darwin/arm64"</c>, <c>"windows/amd64"</c>, <c>"ios"</c>, <c>"android"</c>.</param>
    /// <param name="Addresses">Assigned IPs.</param>
    /// <param name="Online">Is the device on the mesh at all. A device that isn't
    /// is shown, and dimmed, rather than left out.</param>
    /// <param name="Connected">The direct link itself is up. Online but not
    /// connected is the same machine, still on the mesh; only the route to it differs.</param>
    /// <param name="Endpoint">How it's reached — the <c>ip:port</c> of the direct
    /// link when connected, else its address.</param>
    public sealed record PeerInfo(
        [property: JsonPropertyName("id")]        string Id,
        [property: JsonPropertyName("name")]      string Name,
        [property: JsonPropertyName("os")]        string? Os,
        [property: JsonPropertyName("addresses")] List<string>? Addresses,
        [property: JsonPropertyName("online")]    bool Online,
        [property: JsonPropertyName("connected")] bool Connected,
        [property: JsonPropertyName("endpoint")]  string? Endpoint)
    {
        /// <summary>The device's first address, or "" if it has none yet.</summary>
        public string Address => Addresses?.FirstOrDefault() ?? "";

        /// <summary>What the detail line shows: the address when connected,
        /// otherwise whether the device is connecting or offline.</summary>
        public string Detail =>
            Connected ? Address : (Online ? "Connecting…" : "Offline");

        /// <summary>The shell's own per-OS icon, as a Segoe MDL2 Assets glyph, chosen
        /// from the first part of <see cref="Os"/>.</summary>
        public string Glyph => (Os?.Split('/')[0]) switch
        {
            "darwin"            => "\uE7F8",   // Mac
            "windows"           => "\uE7F4",   // PC
            "ios" or "android"  => "\uE8EA",   // Phone
            _                   => "\uE968",   // unknown — Globe
        };
    }
}
