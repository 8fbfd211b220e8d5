using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class VolumeReaderTests
{
    [Fact]
    public void ExFatTimestampDecodesAndRejectsImpossibleDates()
    {
        // 2024-02-29 13:45:58: year 44 since 1980, month 2, day 29, hour 13, minute 45, second 58/2.
        uint packed = (44u << 25) | (2u << 21) | (29u << 16) | (13u << 11) | (45u << 5) | 29u;
        Assert.Equal(new DateTime(2024, 2, 29, 13, 45, 58), ExFatReader.ParseTimestamp(packed));
        Assert.Null(ExFatReader.ParseTimestamp(0));
        // 2023 has no 29 February.
        Assert.Null(ExFatReader.ParseTimestamp((43u << 25) | (2u << 21) | (29u << 16)));
    }

    [Fact]
    public void NtfsMountRefusesAVolumeThatIsNotNtfs()
    {
        var image = new byte[4096];
        "EXFAT   "u8.ToArray().CopyTo(image, 3);
        Assert.False(NtfsReader.TryMount(new MemoryRawReader(image), out var fs, out var failure));
        Assert.Null(fs);
        Assert.Equal(NtfsReader.MountFailure.NotNtfs, failure);
    }
}
