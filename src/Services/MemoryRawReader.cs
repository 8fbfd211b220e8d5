using System;
using System.Collections.Generic;

namespace TelneVia.Services;

/// <summary>
/// Read-only IRawReader over a fixed byte buffer (any length, padded with zeros
/// to a whole number of sectors), so in-memory data can go through the same
/// parser as a device.
/// </summary>
internal sealed class MemoryRawReader : IRawReader
{
    private readonly byte[] _bytes;

    public MemoryRawReader(byte[] bytes, int bytesPerSector = 512)
    {
        if (bytes == null) throw new ArgumentNullException(nameof(bytes));
        if (bytesPerSector < 512 || (bytesPerSector & (bytesPerSector - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(bytesPerSector), "Sector size must be a power of two, at least 512.");
        BytesPerSector = bytesPerSector;

        // Rounds the length up to a whole sector, e.g. 1000 bytes at 512 per sector gives 1024;
        // the tail past the input stays zero.
        long padded = ((long)bytes.Length + bytesPerSector - 1) / bytesPerSector * bytesPerSector;
        if (padded == 0) padded = bytesPerSector;      // never zero-length
        _bytes = new byte[padded];
        bytes.CopyTo(_bytes, 0);
    }

    public int BytesPerSector { get; }
    public long LengthBytes => _bytes.Length;

    public int Read(long offset, byte[] buffer, int count)
    {
        if (buffer == null || count <= 0 || count > buffer.Length) return 0;
        // Only whole, sector-aligned reads succeed, matching the alignment a raw device demands;
        // anything else returns 0 rather than throwing.
        if (offset < 0 || offset % BytesPerSector != 0 || count % BytesPerSector != 0) return 0;
        if (offset >= _bytes.Length) return 0;                 // past EOF -> like a device
        // Since the buffer is a whole number of sectors, an aligned read that starts inside it can
        // only overrun if count spans past the end.
        if (offset + count > _bytes.Length) return 0;          // our buffer is padded, so this means caller bug
        Array.Copy(_bytes, offset, buffer, 0, count);
        return count;
    }
}
