// A stand-in for the Windows API: the state of the one simulated radio.
namespace Windows.Devices.Radios;

public enum RadioState
{
    On,
    Off
}

public sealed class Radio
{
    internal Radio(RadioState state)
    {
        State = state;
    }

    public RadioState State { get; }
}
