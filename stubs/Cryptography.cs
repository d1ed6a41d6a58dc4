// A stand-in for the Windows API: copies bytes into and out of a buffer.
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography;

public static class CryptographicBuffer
{
    // Both directions copy, so neither side can change bytes that the other still holds.
    public static IBuffer CreateFromByteArray(byte[] value) => new ByteBuffer((byte[])value.Clone());

    public static void CopyToByteArray(IBuffer buffer, out byte[] value)
    {
        value = (byte[])((ByteBuffer)buffer).Bytes.Clone();
    }
}
