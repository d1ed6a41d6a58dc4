// A stand-in for the Windows API: the watcher hears the advertisements that the air file brings,
// from its Start until its Stop.
using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode
{
    Active
}

public enum BluetoothLEAdvertisementWatcherStatus
{
    Created,
    Started,
    Stopped,
    Aborted
}

public sealed class BluetoothLEAdvertisement
{
    public IList<Guid> ServiceUuids { get; } = new List<Guid>();
}

public sealed class BluetoothLEAdvertisementFilter
{
    public BluetoothLEAdvertisement Advertisement { get; } = new();
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress)
    {
        BluetoothAddress = bluetoothAddress;
    }

    public ulong BluetoothAddress { get; }
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
{
    internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error)
    {
        Error = error;
    }

    public BluetoothError Error { get; }
}

public sealed class BluetoothLEAdvertisementWatcher
{
    // Read by the air thread to know when to stop following the file.
    private volatile BluetoothLEAdvertisementWatcherStatus status;

    public BluetoothLEScanningMode ScanningMode { get; set; }

    public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new();

    public BluetoothLEAdvertisementWatcherStatus Status => status;

    public event TypedEventHandler<
        BluetoothLEAdvertisementWatcher,
        BluetoothLEAdvertisementReceivedEventArgs>? Received;

    public event TypedEventHandler<
        BluetoothLEAdvertisementWatcher,
        BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    /// <summary>
    /// BLE_STUB_RADIO=denied stands for a user who has not let the app use Bluetooth.
    /// </summary>
    public void Start()
    {
        if (Air.Radio == "denied")
        {
            throw new UnauthorizedAccessException("Bluetooth access is denied.");
        }
        status = BluetoothLEAdvertisementWatcherStatus.Started;
        Air.Follow(this);
    }

    public void Stop()
    {
        status = BluetoothLEAdvertisementWatcherStatus.Stopped;
    }

    internal void Hear(ulong bluetoothAddress) =>
        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(bluetoothAddress));

    internal void Abort(BluetoothError error)
    {
        status = BluetoothLEAdvertisementWatcherStatus.Aborted;
        Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(error));
    }
}
