/*
 * Tests ConfigurationCodec on blocks built from ProgramTests.SampleBlock. They cover a Patch then
 * Decode round trip, Validate refusing out-of-range field values, and Decode refusing damaged or
 * short blocks.
 */
using System;
using System.IO;
using GALTEREL.Programmer.Protocol;
using Xunit;

namespace GALTEREL.Programmer.Tests;

public sealed class ConfigurationCodecTests
{
    [Fact]
    public void PatchedBlockDecodesToItsConfigurationAndKeepsOtherBits()
    {
        var original = ProgramTests.SampleBlock();
        // Lowercase name and call sign must decode uppercased. The high nibble of byte 27 and
        // every byte from 48 on must survive the patch unchanged.
        var patched = ConfigurationCodec.Patch(original, new(999_999_999, "volna 2", TimeSpan.FromMinutes(10), "ab12cd3", ConfigurationCodec.MaxVendorNumber));

        Assert.Equal(new TrackerConfiguration(999_999_999, "VOLNA 2", TimeSpan.FromMinutes(10), "AB12CD3", ConfigurationCodec.MaxVendorNumber), ConfigurationCodec.Decode(patched));
        Assert.Equal(original[27] & 0xF0, patched[27] & 0xF0);
        Assert.Equal(original[48..], patched[48..]);
    }

    /// <summary>
    /// Each row breaks one field: an MMSI past 999,999,999, a 21-character name, a Cyrillic name,
    /// an 8-character call sign, vendor 1,048,576, and intervals of 45 s, 0 s and 630 s.
    /// </summary>
    [Theory]
    [InlineData(1_000_000_000u, "NADEZHDA", "UBCD7", 12_345u, 60)]
    [InlineData(273_123_456u, "NADEZHDA NADEZHDA 123", "UBCD7", 12_345u, 60)]
    [InlineData(273_123_456u, "НАДЕЖДА", "UBCD7", 12_345u, 60)]
    [InlineData(273_123_456u, "NADEZHDA", "UBCD7890", 12_345u, 60)]
    [InlineData(273_123_456u, "NADEZHDA", "UBCD7", 1_048_576u, 60)]
    [InlineData(273_123_456u, "NADEZHDA", "UBCD7", 12_345u, 45)]
    [InlineData(273_123_456u, "NADEZHDA", "UBCD7", 12_345u, 0)]
    [InlineData(273_123_456u, "NADEZHDA", "UBCD7", 12_345u, 630)]
    public void ValidateRefusesBadValues(uint mmsi, string name, string callSign, uint vendor, int seconds)
    {
        Assert.ThrowsAny<ArgumentException>(() => ConfigurationCodec.Validate(new(mmsi, name, TimeSpan.FromSeconds(seconds), callSign, vendor)));
    }

    /// <summary>
    /// Each of the first five rows overwrites one byte that Decode must reject as
    /// InvalidDataException. The last row cuts the block to 63 bytes, which is refused as
    /// ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(64, 0, 0x00, typeof(InvalidDataException))]
    [InlineData(64, 0, 21, typeof(InvalidDataException))]
    [InlineData(64, 4, 0x3C, typeof(InvalidDataException))]
    [InlineData(64, 5, 0x07, typeof(InvalidDataException))]
    [InlineData(64, 32, 0x21, typeof(InvalidDataException))]
    [InlineData(63, 0, 2, typeof(ArgumentException))]
    public void DecodeRefusesCorruptedBlocks(int length, int index, byte value, Type expected)
    {
        var block = ProgramTests.SampleBlock()[..length];
        block[index] = value;
        Assert.Throws(expected, () => ConfigurationCodec.Decode(block));
    }
}
