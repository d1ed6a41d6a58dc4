// A stand-in for the Windows API: the GATT service, characteristics and session that a simulated
// peer offers. Every value comes from the air file or from what the program writes.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus
{
    Success,
    ProtocolError
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    Notify
}

public enum GattWriteOption
{
    WriteWithResponse
}

public sealed class GattDeviceServicesResult
{
    internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
    {
        Services = services;
    }

    public GattCommunicationStatus Status => GattCommunicationStatus.Success;

    public IReadOnlyList<GattDeviceService> Services { get; }
}

public sealed class GattCharacteristicsResult
{
    internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
    {
        Characteristics = characteristics;
    }

    public GattCommunicationStatus Status => GattCommunicationStatus.Success;

    public IReadOnlyList<GattCharacteristic> Characteristics { get; }
}

public sealed class GattDeviceService : IDisposable
{
    private readonly BluetoothLEDevice device;

    internal GattDeviceService(BluetoothLEDevice device)
    {
        this.device = device;
    }

    public GattSession Session => device.Session;

    /// <summary>
    /// The peer offers each characteristic that is asked for; every call gives a new one, so two
    /// UUIDs give two characteristics.
    /// </summary>
    public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(
        Guid characteristicUuid,
        BluetoothCacheMode cacheMode) =>
        Task.FromResult(new GattCharacteristicsResult([new GattCharacteristic(device)]));

    public void Dispose()
    {
        // Nothing to release: the service lives only in this process.
    }
}

public sealed class GattCharacteristic
{
    private readonly BluetoothLEDevice device;

    internal GattCharacteristic(BluetoothLEDevice device)
    {
        this.device = device;
    }

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
    {
        device.Subscribed = this;
        return Task.FromResult(GattCommunicationStatus.Success);
    }

    /// <summary>
    /// What the peer accepts goes to standard error, since standard output is the program's own.
    /// </summary>
    public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
    {
        if (device.ConnectionStatus != BluetoothConnectionStatus.Connected || device.Peer.Refusing)
        {
            return Task.FromResult(new GattWriteResult(GattCommunicationStatus.ProtocolError));
        }
        Console.Error.WriteLine(
            $"received {device.Peer.Address:X12} {Convert.ToBase64String(((ByteBuffer)value).Bytes)}");
        return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Success));
    }

    internal void Notify(byte[] value) =>
        ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
}

public sealed class GattValueChangedEventArgs
{
    internal GattValueChangedEventArgs(IBuffer characteristicValue)
    {
        CharacteristicValue = characteristicValue;
    }

    public IBuffer CharacteristicValue { get; }
}

public sealed class GattWriteResult
{
    internal GattWriteResult(GattCommunicationStatus status)
    {
        Status = status;
    }

    public GattCommunicationStatus Status { get; }
}

public sealed class GattSession : IDisposable
{
    internal GattSession(ushort maxPduSize)
    {
        MaxPduSize = maxPduSize;
    }

    public ushort MaxPduSize { get; private set; }

    public event TypedEventHandler<GattSession, object>? MaxPduSizeChanged;

    internal void Resize(ushort maxPduSize)
    {
        MaxPduSize = maxPduSize;
        MaxPduSizeChanged?.Invoke(this, null!);
    }

    public void Dispose()
    {
        // Nothing to release: the session lives only in this process.
    }
}
