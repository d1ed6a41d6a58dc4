/*
 * Runs a Windows Bluetooth LE central that talks to its parent process in line-delimited JSON:
 * commands come in on stdin and events go out on stdout. Main checks the adapter and radio, starts
 * a watcher for one service UUID, then reads commands until end of input or a stop command.
 * OnAdvertisement connects to each matching peripheral, subscribes to its outbox notifications and
 * stores a Link in Links, keyed by an HMAC-derived id. Notification, disconnect and PDU-size
 * events find their link again by reference and are reported through Emit. Stop detaches the
 * watcher, disposes every link and wipes the id key last.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;

namespace EvreLia.Ble.WinRt;

internal static class Program
{
    private static readonly Guid ServiceUuid = Guid.Parse("c0ffee01-ca70-4ff0-b111-000000000001");
    private static readonly Guid InboxUuid = Guid.Parse("c0ffee01-ca70-4ff0-b111-000000000002");
    private static readonly Guid OutboxUuid = Guid.Parse("c0ffee01-ca70-4ff0-b111-000000000003");
    /// <summary>
    /// Connected peers by opaque id. The comparer ignores case, so a lowercase id in a send command
    /// matches the uppercase hex that Convert.ToHexString produces.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Link> Links =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids with a connection attempt in flight, used as a set (the byte value is ignored), so
    /// repeated advertisements during setup cannot start a second attempt for the same device.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Connecting =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bluetooth ATT limits: the default MTU of 23, the maximum of 517, and the 3-byte
    /// opcode-plus-handle header of a write, so a write at MTU 23 carries at most 20 bytes.
    /// </summary>
    internal const int MinimumAttMtu = 23;
    internal const int MaximumAttMtu = 517;
    internal const int AttWriteOverhead = 3;
    /// <summary>
    /// A send is tried up to three times with 200 ms between tries.
    /// </summary>
    private const int MaximumGattWriteAttempts = 3;
    private static readonly TimeSpan GattWriteRetryDelay = TimeSpan.FromMilliseconds(200);
    private static BluetoothLEAdvertisementWatcher? watcher;
    /// <summary>
    /// Set by the command loop and by Stop, and read by event handlers running on other threads.
    /// </summary>
    private static volatile bool stopping;
    private static readonly object OutputLock = new();
    // 32 random bytes per session; link ids are hex HMAC-SHA256 truncated to
    // 128 bits.
    private static readonly object LinkIdKeyLock = new();
    /// <summary>
    /// WipeLinkIdKey later replaces this with null, and after that OpaqueLinkId returns null.
    /// </summary>
    private static byte[]? linkIdKey = RandomNumberGenerator.GetBytes(32);

    [STAThread]
    private static async Task<int> Main()
    {
        // The hello event is always the first line of output; every failure path below reports a
        // state event and exits with code 0.
        Emit(new { @event = "hello", version = 1 });
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter is null || !adapter.IsCentralRoleSupported)
        {
            Emit(new { @event = "state", state = "unsupported" });
            return 0;
        }
        var radio = await adapter.GetRadioAsync();
        if (radio.State != Windows.Devices.Radios.RadioState.On)
        {
            Emit(new { @event = "state", state = "powered_off" });
            return 0;
        }
        watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active
        };
        // With this filter, Received fires only for advertisements that list ServiceUuid.
        watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(ServiceUuid);
        watcher.Received += OnAdvertisement;
        watcher.Stopped += OnWatcherStopped;
        try
        {
            watcher.Start();
            Emit(new { @event = "state", state = "ready" });
            while (!stopping)
            {
                // A null line means stdin was closed, which ends the session the same way as a
                // stop command.
                string? line = await Console.In.ReadLineAsync();
                if (line is null)
                {
                    break;
                }
                // Oversized lines are skipped without parsing. For scale, a 16384-byte frame is
                // 21848 Base64 characters, which leaves room for the JSON wrapper under 24576.
                if (line.Length > 24 * 1024)
                {
                    continue;
                }
                await HandleCommand(line);
            }
        }
        catch (UnauthorizedAccessException)
        {
            Emit(new { @event = "state", state = "unauthorized" });
        }
        catch (Exception)
        {
            Emit(new { @event = "state", state = "failed" });
        }
        finally
        {
            // Runs on every exit path, including end of input and exceptions from Start.
            await Stop();
        }
        return 0;
    }

    /// <summary>
    /// This is an async void handler, so every exception is caught inside it. No exception reaches
    /// the event source.
    /// </summary>
    private static async void OnAdvertisement(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementReceivedEventArgs args)
    {
        if (stopping)
        {
            return;
        }
        string? linkId = OpaqueLinkId(args.BluetoothAddress);
        // Skips the advertisement if no id is available (stopping or key wiped), the peer is
        // already linked, or another attempt holds the Connecting slot. TryAdd is atomic, so only
        // one concurrent handler per address gets past this.
        if (linkId is null || Links.ContainsKey(linkId) || !Connecting.TryAdd(linkId, 0))
        {
            return;
        }
        BluetoothLEDevice? device = null;
        GattDeviceService? service = null;
        try
        {
            device = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress);
            if (device is null)
            {
                return;
            }
            // Reads uncached from the device, and requires exactly one matching service and one of
            // each characteristic.
            var services = await device.GetGattServicesForUuidAsync(
                ServiceUuid,
                BluetoothCacheMode.Uncached);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count != 1)
            {
                device.Dispose();
                return;
            }
            service = services.Services[0];
            var inbox = await service.GetCharacteristicsForUuidAsync(InboxUuid, BluetoothCacheMode.Uncached);
            var outbox = await service.GetCharacteristicsForUuidAsync(OutboxUuid, BluetoothCacheMode.Uncached);
            if (
                inbox.Status != GattCommunicationStatus.Success
                || inbox.Characteristics.Count != 1
                || outbox.Status != GattCommunicationStatus.Success
                || outbox.Characteristics.Count != 1)
            {
                service.Dispose();
                device.Dispose();
                return;
            }
            var inboxCharacteristic = inbox.Characteristics[0];
            var outboxCharacteristic = outbox.Characteristics[0];
            var subscription = await outboxCharacteristic
                .WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (subscription != GattCommunicationStatus.Success)
            {
                service.Dispose();
                device.Dispose();
                return;
            }
            var session = service.Session;
            var link = new Link(
                linkId,
                device,
                service,
                session,
                inboxCharacteristic,
                outboxCharacteristic);
            // Notifications are dropped until the link is added to Links below, because
            // OnValueChanged looks links up there.
            outboxCharacteristic.ValueChanged += OnValueChanged;
            device.ConnectionStatusChanged += OnConnectionStatusChanged;
            session.MaxPduSizeChanged += OnMaxPduSizeChanged;
            // If the id is already taken, this new link is disposed and the existing one stays.
            if (!Links.TryAdd(linkId, link))
            {
                await link.DisposeAsync();
                return;
            }
            Emit(new { @event = "peer", id = linkId, connected = true, mtu = link.Mtu });
        }
        catch
        {
            // Malformed or out-of-range signals never affect the core; handles opened before a
            // call threw are released here, so they do not pile up over repeated attempts.
            service?.Dispose();
            device?.Dispose();
        }
        finally
        {
            // linkId is non-null here because the early return happens before the try. Removing
            // the marker on every path lets a later advertisement retry.
            _ = Connecting.TryRemove(linkId, out _);
        }
    }

    /// <summary>
    /// Hashes the 8-byte big-endian address with HMAC-SHA256 under the per-run key and keeps the
    /// first 16 bytes as 32 uppercase hex characters. The same address keeps the same id within a
    /// run, but ids differ between runs. The lock stops WipeLinkIdKey from zeroing the key
    /// mid-hash.
    /// </summary>
    private static string? OpaqueLinkId(ulong bluetoothAddress)
    {
        lock (LinkIdKeyLock)
        {
            var key = linkIdKey;
            if (stopping || key is null || key.Length != 32)
            {
                return null;
            }
            Span<byte> input = stackalloc byte[8];
            Span<byte> digest = stackalloc byte[32];
            try
            {
                BinaryPrimitives.WriteUInt64BigEndian(input, bluetoothAddress);
                HMACSHA256.HashData(key, input, digest);
                return Convert.ToHexString(digest[..16]);
            }
            finally
            {
                // Scratch buffers are zeroed whether hashing succeeds or throws.
                CryptographicOperations.ZeroMemory(input);
                CryptographicOperations.ZeroMemory(digest);
            }
        }
    }

    private static void WipeLinkIdKey()
    {
        lock (LinkIdKeyLock)
        {
            if (linkIdKey is not null)
            {
                CryptographicOperations.ZeroMemory(linkIdKey);
            }
            linkIdKey = null;
        }
    }

    internal static void OnValueChanged(
        GattCharacteristic sender,
        GattValueChangedEventArgs args)
    {
        // Finds the link by a linear search on the Outbox reference. Notifications from
        // characteristics not in Links are ignored.
        var link = Links.Values.FirstOrDefault(value => ReferenceEquals(value.Outbox, sender));
        if (link is null)
        {
            return;
        }
        CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] frame);
        // Empty notifications and those over 16384 bytes are dropped without an event.
        if (frame.Length < 1 || frame.Length > 16384)
        {
            return;
        }
        Emit(new
        {
            @event = "frame",
            id = link.Id,
            data = Convert.ToBase64String(frame)
        });
    }

    internal static async void OnConnectionStatusChanged(
        BluetoothLEDevice device,
        object arguments)
    {
        // Only a transition to Disconnected is acted on.
        if (device.ConnectionStatus != BluetoothConnectionStatus.Disconnected)
        {
            return;
        }
        var pair = Links.FirstOrDefault(item => ReferenceEquals(item.Value.Device, device));
        // Removal by TryRemove means only one of this handler and Stop disposes a given link.
        if (string.IsNullOrEmpty(pair.Key) || !Links.TryRemove(pair.Key, out var link))
        {
            return;
        }
        Emit(new { @event = "peer", id = pair.Key, connected = false, mtu = link.Mtu });
        await link.DisposeAsync();
    }

    internal static void OnMaxPduSizeChanged(GattSession session, object arguments)
    {
        var pair = Links.FirstOrDefault(item => ReferenceEquals(item.Value.Session, session));
        if (string.IsNullOrEmpty(pair.Key))
        {
            return;
        }
        // Re-announces the peer with its current Mtu after the session's PDU size changes.
        Emit(new
        {
            @event = "peer",
            id = pair.Key,
            connected = true,
            mtu = pair.Value.Mtu
        });
    }

    private static void OnWatcherStopped(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementWatcherStoppedEventArgs args)
    {
        // Stop unsubscribes before stopping the watcher, so this reports only stops Stop did not
        // cause. RadioNotAvailable maps to powered_off and anything else to failed. The command
        // loop keeps running either way.
        if (stopping)
        {
            return;
        }
        Emit(new
        {
            @event = "state",
            state = args.Error == BluetoothError.RadioNotAvailable ? "powered_off" : "failed"
        });
    }

    private static async Task HandleCommand(string line)
    {
        try
        {
            // Any parse error, wrong type, bad Base64 or unknown command falls to the catch below
            // with no output.
            using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 4 });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("command", out var commandElement))
            {
                return;
            }
            switch (commandElement.GetString())
            {
                case "send":
                    // Requires exactly the properties command, id and data, for example
                    // {"command":"send","id":"…","data":"AQI="}. Any extra property drops the
                    // command.
                    if (
                        root.EnumerateObject().Count() != 3
                        || !root.TryGetProperty("id", out var idElement)
                        || !root.TryGetProperty("data", out var dataElement))
                    {
                        break;
                    }
                    string? id = idElement.GetString();
                    string? data = dataElement.GetString();
                    if (id is null || data is null || !Links.TryGetValue(id, out var link))
                    {
                        break;
                    }
                    // Invalid Base64 throws here, so no write event is emitted. Neither is one
                    // emitted for the length check below failing.
                    byte[] frame = Convert.FromBase64String(data);
                    if (frame.Length < 1 || frame.Length > link.MaximumWriteBytes)
                    {
                        break;
                    }
                    // Writes to one link run one at a time. Release sits in the finally, so a
                    // failed write cannot hold the gate.
                    await link.Writes.WaitAsync();
                    try
                    {
                        bool written = false;
                        for (int attempt = 1;
                             attempt <= MaximumGattWriteAttempts;
                             attempt++)
                        {
                            // Each attempt rechecks that this exact link is still registered and
                            // connected. After a disconnect the loop stops and reports ok false.
                            if (!Links.TryGetValue(id, out var current)
                                || !ReferenceEquals(current, link)
                                || link.Device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                            {
                                break;
                            }
                            try
                            {
                                var result = await link.Inbox.WriteValueWithResultAsync(
                                    CryptographicBuffer.CreateFromByteArray(frame),
                                    GattWriteOption.WriteWithResponse);
                                // A thrown write counts as a failed attempt.
                                written = result.Status == GattCommunicationStatus.Success;
                            }
                            catch
                            {
                            }
                            // For example, a failed first try, a 200 ms wait and a successful
                            // second try gives ok true. Three failures give ok false after about
                            // 400 ms of delay.
                            if (written || attempt == MaximumGattWriteAttempts)
                            {
                                break;
                            }
                            await Task.Delay(GattWriteRetryDelay);
                        }
                        Emit(new
                        {
                            @event = "write",
                            id,
                            ok = written,
                            bytes = frame.Length
                        });
                    }
                    finally
                    {
                        link.Writes.Release();
                    }
                    break;
                case "stop":
                    // Stop needs exactly one property. Setting the flag ends the loop once this
                    // call returns.
                    if (root.EnumerateObject().Count() == 1)
                    {
                        stopping = true;
                    }
                    break;
            }
        }
        catch
        {
            // Protocol violations are contained; no native exception crosses stdout.
        }
    }

    private static async Task Stop()
    {
        stopping = true;
        try
        {
            if (watcher is not null)
            {
                watcher.Received -= OnAdvertisement;
                watcher.Stopped -= OnWatcherStopped;
                // watcher.Stop is called only while the watcher is Created or Started.
                if (watcher.Status is BluetoothLEAdvertisementWatcherStatus.Created or
                    BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    watcher.Stop();
                }
            }
            // Iterates over a snapshot. TryRemove keeps a concurrent disconnect handler from
            // disposing the same link twice.
            foreach (var pair in Links.ToArray())
            {
                if (Links.TryRemove(pair.Key, out var link))
                {
                    await link.DisposeAsync();
                }
            }
        }
        finally
        {
            // The key is wiped even if disposal throws, so later advertisements get no id and are
            // ignored.
            WipeLinkIdKey();
        }
    }

    private static void Emit(object value)
    {
        lock (OutputLock)
        {
            Console.Out.WriteLine(JsonSerializer.Serialize(value));
            Console.Out.Flush();
        }
    }
}
