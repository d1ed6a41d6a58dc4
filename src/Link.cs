/*
 * Holds the handles of one open Bluetooth LE GATT link, derives its usable write size from the
 * negotiated session PDU size, and tears everything down synchronously on disposal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace EvreLia.Ble.WinRt;

/// <summary>
/// Owns one open connection; DisposeAsync unhooks the Program handlers before releasing the
/// session, service and device so no event reaches a disposed link.
/// </summary>
internal sealed class Link(
    string id,
    BluetoothLEDevice device,
    GattDeviceService service,
    GattSession session,
    GattCharacteristic inbox,
    GattCharacteristic outbox) : IAsyncDisposable
{
    internal readonly string Id = id;
    internal readonly BluetoothLEDevice Device = device;
    internal readonly GattDeviceService Service = service;
    internal readonly GattSession Session = session;
    internal readonly GattCharacteristic Inbox = inbox;
    internal readonly GattCharacteristic Outbox = outbox;
    /// <summary>
    /// A one-slot semaphore, so at most one holder can enter at a time.
    /// </summary>
    internal readonly SemaphoreSlim Writes = new(1, 1);

    /// <summary>
    /// MaxPduSize is forced into Program's minimum-to-maximum ATT MTU range, so a reported value
    /// outside it never reaches callers.
    /// </summary>
    internal int Mtu => Math.Clamp((int)Session.MaxPduSize, Program.MinimumAttMtu, Program.MaximumAttMtu);
    internal int MaximumWriteBytes => Mtu - Program.AttWriteOverhead;

    public ValueTask DisposeAsync()
    {
        Outbox.ValueChanged -= Program.OnValueChanged;
        Device.ConnectionStatusChanged -= Program.OnConnectionStatusChanged;
        Session.MaxPduSizeChanged -= Program.OnMaxPduSizeChanged;
        // Once disposed, any later wait on Writes throws ObjectDisposedException.
        Writes.Dispose();
        Session.Dispose();
        Service.Dispose();
        Device.Dispose();
        // All releases above are synchronous, so an already-completed task is returned.
        return ValueTask.CompletedTask;
    }
}
