/*
 * The tests build MeshStatus and PeerInfo values by hand, with no engine, and check only their
 * derived properties.
 */
using Xunit;

namespace QuataRa.Tests;

// The rules of MeshStatus.cs that the tray and the window follow.
public class MeshStatusTests
{
    /// <summary>
    /// Every argument but the state is fixed, so the flags under test depend on the state alone.
    /// </summary>
    static MeshStatus InState(string state) =>
        new(1, state, null, null, null, null!, new Prefs(), "127.0.0.1:1055", null, null, null);

    static PeerInfo Peer(string? os = null, List<string>? addresses = null, bool online = false, bool connected = false) =>
        new("p1", "laptop", os, addresses, online, connected, null);

    /// <summary>
    /// "connecting" counts as both signed in and on, "stopping" as signed in but off, and
    /// "signed-out" and "signing-in" as neither.
    /// </summary>
    [Theory]
    [InlineData("signed-out", false, false)]
    [InlineData("signing-in", false, false)]
    [InlineData("disconnected", true, false)]
    [InlineData("connecting", true, true)]
    [InlineData("connected", true, true)]
    [InlineData("stopping", true, false)]
    public void SignedInAndOn_FollowTheState(string state, bool signedIn, bool on)
    {
        var s = InState(state);
        Assert.Equal(signedIn, s.IsSignedIn);
        Assert.Equal(on, s.IsOn);
    }

    [Fact]
    public void PeerAddress_IsTheFirstAddressOrEmpty()
    {
        Assert.Equal("100.64.0.2", Peer(addresses: ["100.64.0.2", "fd7d::2"]).Address);
        // An empty list and a null list both give an empty address.
        Assert.Equal("", Peer(addresses: []).Address);
        Assert.Equal("", Peer().Address);
    }

    [Fact]
    public void PeerDetail_ShowsTheAddressOnlyWhenConnected()
    {
        Assert.Equal("100.64.0.2", Peer(addresses: ["100.64.0.2"], online: true, connected: true).Detail);
        // A peer that is online but not connected shows "Connecting…", and an offline one shows
        // "Offline", even though each has an address.
        Assert.Equal("Connecting…", Peer(addresses: ["100.64.0.2"], online: true).Detail);
        Assert.Equal("Offline", Peer(addresses: ["100.64.0.2"]).Detail);
    }

    /// <summary>
    /// ios and android share a glyph, and a null os gets the same glyph as linux.
    /// </summary>
    [Theory]
    [InlineData("darwin/arm64", "\uE7F8")]
    [InlineData("windows/amd64", "\uE7F4")]
    [InlineData("ios", "\uE8EA")]
    [InlineData("android", "\uE8EA")]
    [InlineData("linux/amd64", "\uE968")]
    [InlineData(null, "\uE968")]
    public void PeerGlyph_FollowsTheFirstPartOfOs(string? os, string glyph) => Assert.Equal(glyph, Peer(os).Glyph);
}
