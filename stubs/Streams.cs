// A stand-in for the Windows API: a buffer is only a carrier of bytes here.
namespace Windows.Storage.Streams;

public interface IBuffer
{
}

internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    internal readonly byte[] Bytes = bytes;
}
