// A stand-in for the Windows API: the event handler type that the Bluetooth classes raise their
// events with.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
