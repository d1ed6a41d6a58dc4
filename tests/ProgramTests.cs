/*
 * Runs the built program end to end through Central and checks each line it writes against the air
 * lines and commands fed to it. Each test starts its own process with its own air file, so no
 * state is shared between tests. Started asserts the hello and ready lines before a test goes on.
 * Peer ids are read from peer events and reused in later send commands and expected lines.
 */
using System;
using Xunit;

namespace Ble.WinRt.Tests;

public class ProgramTests
{
    private const string Hello = """{"event":"hello","version":1}""";
    private const string Ready = """{"event":"state","state":"ready"}""";
    private const string Stop = """{"command":"stop"}""";

    private static Central Started()
    {
        var central = new Central();
        Assert.Equal(Hello, central.Next());
        Assert.Equal(Ready, central.Next());
        return central;
    }

    /// <summary>
    /// Builds the command by plain interpolation, so id and data go in unescaped; callers pass only
    /// values that need no JSON escaping.
    /// </summary>
    private static string Send(string id, string data) =>
        $$"""{"command":"send","id":"{{id}}","data":"{{data}}"}""";

    [Theory]
    [InlineData("on", "ready")]
    [InlineData("none", "unsupported")]
    [InlineData("no-central", "unsupported")]
    [InlineData("off", "powered_off")]
    [InlineData("denied", "unauthorized")]
    public void StartUpReportsTheRadio(string radio, string state)
    {
        using var central = new Central(radio);
        Assert.Equal(Hello, central.Next());
        Assert.Equal($$"""{"event":"state","state":"{{state}}"}""", central.Next());
        // Only a ready program waits for input; the others have ended by themselves, so a
        // command written to them could meet a closed pipe.
        central.EndInput();
        Assert.Equal(0, central.Exit());
    }

    [Fact]
    public void AdvertisingPeersAreConnectedWithStableIdsAndHeldMtu()
    {
        using var central = Started();
        // The advertised 10 and 600 are expected back as 23 and 517, so the program must hold the
        // MTU within that range.
        central.Air("advertise 0A1B2C3D4E5F 10");
        string first = central.Peer(connected: true, mtu: 23);
        central.Air("advertise 001122334455 600");
        string second = central.Peer(connected: true, mtu: 517);
        Assert.NotEqual(first, second);
        central.Air("disconnect 0A1B2C3D4E5F");
        Assert.Equal(first, central.Peer(connected: false, mtu: 23));
        central.Air("advertise 0A1B2C3D4E5F 100");
        Assert.Equal(first, central.Peer(connected: true, mtu: 100));
    }

    [Fact]
    public void NotificationsBecomeFramesAndEmptyOnesNothing()
    {
        using var central = Started();
        central.Air("advertise 0A1B2C3D4E5F 23");
        string id = central.Peer(connected: true, mtu: 23);
        central.Air("notify 0A1B2C3D4E5F aGVsbG8=");
        Assert.Equal($$"""{"event":"frame","id":"{{id}}","data":"aGVsbG8="}""", central.Next());
        central.Air("notify 0A1B2C3D4E5F");
        central.Air("notify 0A1B2C3D4E5F AQ==");
        Assert.Equal($$"""{"event":"frame","id":"{{id}}","data":"AQ=="}""", central.Next());
    }

    [Fact]
    public void SendWritesToThePeerAndReportsTheResult()
    {
        using var central = Started();
        central.Air("advertise 0A1B2C3D4E5F 23");
        string id = central.Peer(connected: true, mtu: 23);
        // Twenty bytes is three less than MTU 23 and the most a send may carry; the 21-byte send
        // must be ignored. MTU 100 likewise admits 97.
        string fits = Convert.ToBase64String(new byte[20]);
        // Each ignored command is followed by one that is answered, which must come next.
        central.Command(Send("00000000000000000000000000000000", "AQ=="));
        central.Command($$"""{"command":"send","id":"{{id}}","data":"AQ==","extra":1}""");
        central.Command(Send(id, "not base64!"));
        central.Command(Send(id, Convert.ToBase64String(new byte[21])));
        central.Command(Send(id, fits));
        // Accepted writes appear on standard error with the address as twelve hex digits, so this
        // line comes through Received, not Next.
        Assert.Equal($"received 0A1B2C3D4E5F {fits}", central.Received());
        Assert.Equal($$"""{"event":"write","id":"{{id}}","ok":true,"bytes":20}""", central.Next());
        // Air lines take effect in order, so the frame shows that the refusal is in force.
        central.Air("refuse 0A1B2C3D4E5F");
        central.Air("notify 0A1B2C3D4E5F AQ==");
        Assert.Equal($$"""{"event":"frame","id":"{{id}}","data":"AQ=="}""", central.Next());
        central.Command(Send(id, "AQ=="));
        Assert.Equal($$"""{"event":"write","id":"{{id}}","ok":false,"bytes":1}""", central.Next());
    }

    [Fact]
    public void MtuChangeIsReportedAndWidensWrites()
    {
        using var central = Started();
        central.Air("advertise 0A1B2C3D4E5F 23");
        string id = central.Peer(connected: true, mtu: 23);
        central.Air("mtu 0A1B2C3D4E5F 100");
        Assert.Equal(id, central.Peer(connected: true, mtu: 100));
        string frame = Convert.ToBase64String(new byte[97]);
        central.Command(Send(id, frame));
        Assert.Equal($"received 0A1B2C3D4E5F {frame}", central.Received());
        Assert.Equal($$"""{"event":"write","id":"{{id}}","ok":true,"bytes":97}""", central.Next());
    }

    [Fact]
    public void DisconnectIsReportedAndEndsSends()
    {
        using var central = Started();
        central.Air("advertise 0A1B2C3D4E5F 23");
        string id = central.Peer(connected: true, mtu: 23);
        central.Air("disconnect 0A1B2C3D4E5F");
        Assert.Equal(id, central.Peer(connected: false, mtu: 23));
        // The next expected line is the new peer's event, so a send to a disconnected peer must
        // produce no line.
        central.Command(Send(id, "AQ=="));
        central.Air("advertise 001122334455 23");
        central.Peer(connected: true, mtu: 23);
    }

    [Fact]
    public void RadioOffWhileScanningIsReported()
    {
        using var central = Started();
        central.Air("radio off");
        Assert.Equal("""{"event":"state","state":"powered_off"}""", central.Next());
    }

    [Fact]
    public void StopEndsTheProgramAndMalformedStopsAreIgnored()
    {
        using (var central = Started())
        {
            central.Command("""{"command":"stop","now":true}""");
            // The padded stop must be ignored; the following peer event shows the program still
            // runs.
            central.Command(Stop + new string(' ', 24 * 1024));
            central.Air("advertise 0A1B2C3D4E5F 23");
            central.Peer(connected: true, mtu: 23);
            central.Command(Stop);
            Assert.Equal(0, central.Exit());
        }
        using (var central = Started())
        {
            // Closing input without a stop must also end the program with exit code 0.
            central.EndInput();
            Assert.Equal(0, central.Exit());
        }
    }
}
