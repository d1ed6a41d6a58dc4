// A stand-in for the Windows API: the adapter and the peers of one simulated radio. BLE_STUB_RADIO
// sets the adapter; the air file (see Air) brings the peers.
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothCacheMode
{
    Uncached
}

public enum BluetoothConnectionStatus
{
    Disconnected,
    Connected
}

public enum BluetoothError
{
    Success,
    RadioNotAvailable
}

public sealed class BluetoothAdapter
{
    private BluetoothAdapter()
    {
    }

    public bool IsCentralRoleSupported => Air.Radio != "no-central";

    public static Task<BluetoothAdapter?> GetDefaultAsync() =>
        Task.FromResult(Air.Radio == "none" ? null : new BluetoothAdapter());

    public Task<Radio> GetRadioAsync() =>
        Task.FromResult(new Radio(Air.Radio == "off" ? RadioState.Off : RadioState.On));
}

/// <summary>
/// One connection to a peer. Each connect makes a new one, so a peer that comes back after a
/// disconnect gets a fresh device, as the real stack gives.
/// </summary>
public sealed class BluetoothLEDevice : IDisposable
{
    internal readonly Peer Peer;
    internal readonly GattSession Session;
    // The characteristic that was asked for notifications; the peer's values arrive on it.
    internal GattCharacteristic? Subscribed;

    private BluetoothLEDevice(Peer peer)
    {
        Peer = peer;
        Session = new GattSession(peer.Mtu);
    }

    public BluetoothConnectionStatus ConnectionStatus { get; private set; } =
        BluetoothConnectionStatus.Connected;

    public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

    /// <summary>
    /// Gives null for an address that has never advertised, as no peer answers there.
    /// </summary>
    public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress)
    {
        if (!Air.Peers.TryGetValue(bluetoothAddress, out var peer))
        {
            return Task.FromResult<BluetoothLEDevice?>(null);
        }
        peer.Device = new BluetoothLEDevice(peer);
        return Task.FromResult<BluetoothLEDevice?>(peer.Device);
    }

    /// <summary>
    /// The peer offers the service that is asked for, so one service is always found.
    /// </summary>
    public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(
        Guid serviceUuid,
        BluetoothCacheMode cacheMode) =>
        Task.FromResult(new GattDeviceServicesResult([new GattDeviceService(this)]));

    public void Dispose()
    {
        // Nothing to release: the link lives only in this process.
    }

    internal void Drop()
    {
        ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        ConnectionStatusChanged?.Invoke(this, null!);
    }
}

/// <summary>
/// A device on the air, known by its address from its first advertisement on.
/// </summary>
internal sealed class Peer(ulong address)
{
    internal readonly ulong Address = address;
    internal ushort Mtu;
    // Set from the air thread and read by writes on the program's thread.
    internal volatile bool Refusing;
    internal BluetoothLEDevice? Device;
}
