/*
 * Runs Program.Main in-process with console output captured. It runs against the B1Tracker
 * pseudo-terminal or a port that does not exist, and checks exit codes, printed lines, the log
 * file and the tracker's memory. SampleBlock is shared with the other test classes.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using GALTEREL.Programmer.App;
using GALTEREL.Programmer.Protocol;
using GALTEREL.Programmer.Stubs;
using Xunit;

namespace GALTEREL.Programmer.Tests;

// The start's tests stay in this one class: they redirect Console.
public sealed class ProgramTests
{
    /// <summary>
    /// Fills ReadBlockLength bytes with 0x80 plus their index so untouched bytes are recognisable,
    /// then patches known field values over them.
    /// </summary>
    internal static byte[] SampleBlock() => ConfigurationCodec.Patch(
        Enumerable.Range(0, ConfigurationCodec.ReadBlockLength).Select(i => (byte)(0x80 + i)).ToArray(),
        new(273_123_456, "NADEZHDA", TimeSpan.FromMinutes(1), "UBCD7", 12_345));

    [Fact]
    public async Task WithoutArgumentsListsEveryPortWithItsStatus()
    {
        var (exit, output, _) = await Run();

        Assert.Equal(0, exit);
        // The result depends on the machine's ports. There must be one line per port name, each
        // matching that port's display name under some PortDeviceStatus.
        var names = SerialPort.GetPortNames();
        Assert.Equal(names.Length, output.Length);
        Assert.All(output, line => Assert.Contains(line, names.SelectMany(name => Enum.GetValues<PortDeviceStatus>().Select(status => new PortInfo(name, status).DisplayName))));
    }

    [Fact]
    public async Task MissingPortFailsAndLeavesCommandFatalEntry()
    {
        // The GUID makes the path unique, so finding it in the log proves this run wrote the
        // entry.
        var port = $"/dev/ttyMISSING{Guid.NewGuid():N}";
        var (exit, _, error) = await Run(port);

        Assert.Equal(1, exit);
        Assert.Contains(port, error);
        var log = File.ReadAllText(DiagnosticLog.FilePath);
        Assert.Contains("[COMMAND-FATAL]", log);
        Assert.Contains(port, log);
    }

    [Fact]
    public async Task ReadsAndDecodesTheTrackerConfiguration()
    {
        using var tracker = new B1Tracker(SampleBlock());
        var (exit, output, _) = await Run(tracker.PortName);

        Assert.Equal(0, exit);
        Assert.Equal(["MMSI: 273123456", "Название: NADEZHDA", "Интервал передачи: 1 мин", "Позывной: UBCD7", "Номер: 12345"], output);
    }

    [Fact]
    public async Task WritesThePatchedBlock()
    {
        var original = SampleBlock();
        using var tracker = new B1Tracker(original);
        var (exit, _, _) = await Run(tracker.PortName, "mmsi=123456789", "name=Volna", "interval=150", "callsign=ab12", "vendor=1048575");

        Assert.Equal(0, exit);
        var expected = ConfigurationCodec.Patch(original, new(123_456_789, "Volna", TimeSpan.FromSeconds(150), "ab12", 1_048_575));
        // Only the first WriteBlockLength bytes may change. The next assertion checks that the
        // tail of the tracker's memory keeps its original bytes.
        Assert.Equal(expected[..ConfigurationCodec.WriteBlockLength], tracker.Memory[..ConfigurationCodec.WriteBlockLength]);
        Assert.Equal(original[ConfigurationCodec.WriteBlockLength..], tracker.Memory[ConfigurationCodec.WriteBlockLength..]);
        // A second run reads the values back. The call sign comes back uppercased and 150 s
        // displays as "2 мин 30 с".
        var (_, output, _) = await Run(tracker.PortName);
        Assert.Equal(["MMSI: 123456789", "Название: VOLNA", "Интервал передачи: 2 мин 30 с", "Позывной: AB12", "Номер: 1048575"], output);
    }

    /// <summary>
    /// An interval off the 30 s grid, a call sign with '!', and an unknown field must each exit
    /// with 1 and leave the tracker's memory byte-for-byte unchanged.
    /// </summary>
    [Theory]
    [InlineData("interval=45", "Интервал должен быть от 30 секунд до 10 минут с шагом 30 секунд.")]
    [InlineData("callsign=AB!", "Поле «Позывной» поддерживает только латинские буквы, цифры и пробел.")]
    [InlineData("colour=red", "Использование:")]
    public async Task RefusedValuesLeaveTheTrackerUnchanged(string field, string message)
    {
        var original = SampleBlock();
        using var tracker = new B1Tracker(original);
        var (exit, _, error) = await Run(tracker.PortName, field);

        Assert.Equal(1, exit);
        Assert.StartsWith(message, error);
        Assert.Equal(original, tracker.Memory);
    }

    /// <summary>
    /// Swaps Console.Out and Console.Error for StringWriters and restores them in finally, even
    /// when Main throws. Output comes back as its non-empty lines.
    /// </summary>
    private static async Task<(int Exit, string[] Output, string Error)> Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (previousOutput, previousError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var exit = await Program.Main(args);
            return (exit, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries), error.ToString());
        }
        finally
        {
            Console.SetOut(previousOutput);
            Console.SetError(previousError);
        }
    }
}
