/*
 * Runs TrackerProtocol against the B1Tracker stub. With two corrupted read replies the exact block
 * must still come back. A block whose first byte is zero, which the codec tests show Decode
 * refuses, must make the read fail with TrackerConnectionException. A write block one byte short
 * must be refused with ArgumentException.
 */
using System;
using System.Threading.Tasks;
using GALTEREL.Programmer.Protocol;
using GALTEREL.Programmer.Stubs;
using Xunit;

namespace GALTEREL.Programmer.Tests;

public sealed class TrackerProtocolTests
{
    [Fact]
    public async Task BitwiseConsensusRepairsCorruptedReplies()
    {
        var block = ProgramTests.SampleBlock();
        using var tracker = new B1Tracker(block);
        tracker.CorruptNextReads(2);

        Assert.Equal(block, await new TrackerProtocol().ReadConfigurationAsync(tracker.PortName));
    }

    [Fact]
    public async Task FailsOnBlocksThatNeverDecodeAndOnShortWrites()
    {
        var block = ProgramTests.SampleBlock();
        block[0] = 0;
        using var tracker = new B1Tracker(block);
        var protocol = new TrackerProtocol(TimeSpan.FromMilliseconds(250));

        await Assert.ThrowsAsync<TrackerConnectionException>(() => protocol.ReadConfigurationAsync(tracker.PortName));
        await Assert.ThrowsAsync<ArgumentException>(() => protocol.WriteConfigurationAsync(tracker.PortName, new byte[ConfigurationCodec.WriteBlockLength - 1]));
    }
}
