// A stand-in for the radio's surroundings under the Windows API: BLE_STUB_RADIO sets the radio,
// and BLE_STUB_AIR names a text file of events on the air, one a line, followed as tail -f does.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;

namespace Windows.Devices.Bluetooth;

internal static class Air
{
    internal static readonly string Radio = Environment.GetEnvironmentVariable("BLE_STUB_RADIO") ?? "on";
    internal static readonly ConcurrentDictionary<ulong, Peer> Peers = new();
    private static readonly TimeSpan PollDelay = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// Opens the file at once, so a missing file fails the watcher's Start; then reads it on a
    /// thread of its own while the watcher runs. With no file set, nothing is ever on the air.
    /// </summary>
    internal static void Follow(BluetoothLEAdvertisementWatcher watcher)
    {
        string? path = Environment.GetEnvironmentVariable("BLE_STUB_AIR");
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        var reader = new StreamReader(new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete));
        // A background thread, so a program that never stops its watcher can still exit.
        new Thread(() => Read(reader, watcher)) { IsBackground = true }.Start();
    }

    private static void Read(StreamReader reader, BluetoothLEAdvertisementWatcher watcher)
    {
        using (reader)
        {
            var pending = new StringBuilder();
            var chunk = new char[4096];
            while (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                int count = reader.Read(chunk, 0, chunk.Length);
                if (count == 0)
                {
                    Thread.Sleep(PollDelay);
                    continue;
                }
                pending.Append(chunk, 0, count);
                // Only whole lines take effect; a line still being written waits for its end.
                string text = pending.ToString();
                int end = text.LastIndexOf('\n');
                if (end < 0)
                {
                    continue;
                }
                pending.Remove(0, end + 1);
                foreach (string line in text[..end].Split('\n'))
                {
                    // Lines after a radio off are no longer heard.
                    if (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
                    {
                        return;
                    }
                    Happen(line, watcher);
                }
            }
        }
    }

    /// <summary>
    /// Events for a peer that is not connected reach nobody, as on the real air.
    /// </summary>
    private static void Happen(string line, BluetoothLEAdvertisementWatcher watcher)
    {
        switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            case ["advertise", var address, var mtu]:
                var peer = Peers.GetOrAdd(Address(address), key => new Peer(key));
                peer.Mtu = ushort.Parse(mtu);
                watcher.Hear(peer.Address);
                break;
            case ["notify", var address, .. var value]:
                Connected(address)?.Subscribed?.Notify(
                    Convert.FromBase64String(value.Length > 0 ? value[0] : ""));
                break;
            case ["mtu", var address, var size]:
                Connected(address)?.Session.Resize(ushort.Parse(size));
                break;
            case ["refuse", var address]:
                Peers.GetOrAdd(Address(address), key => new Peer(key)).Refusing = true;
                break;
            case ["disconnect", var address]:
                Connected(address)?.Drop();
                break;
            case ["radio", "off"]:
                watcher.Abort(BluetoothError.RadioNotAvailable);
                break;
        }
    }

    private static ulong Address(string hex) => Convert.ToUInt64(hex, 16);

    private static BluetoothLEDevice? Connected(string address) =>
        Peers.TryGetValue(Address(address), out var peer)
        && peer.Device?.ConnectionStatus == BluetoothConnectionStatus.Connected
            ? peer.Device
            : null;
}
