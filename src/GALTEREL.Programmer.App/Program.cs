/*
 * Command-line entry point. With no arguments it prints the ports found by the protocol's port
 * identification. With a port it reads the tracker's configuration block, and if name=value fields
 * follow, it applies them to the decoded configuration and writes the patched block back. It then
 * decodes the block and prints the five fields. Field arguments are parsed before any port is
 * opened, so one bad argument exits with 1 and the usage text without contacting the device. Any
 * exception inside the try is printed, logged under COMMAND-FATAL and turned into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALTEREL.Programmer.App.ViewModels;
using GALTEREL.Programmer.Protocol;

namespace GALTEREL.Programmer.App;

public static class Program
{
    private const string Usage = "Использование: GALTEREL.Programmer.App [ПОРТ [mmsi=… name=… interval=СЕКУНДЫ callsign=… vendor=…]]";

    /// <summary>
    /// Twenty choices from 30 s to 600 s in 30 s steps. Step 5, for example, gives 150 s, which
    /// FormatInterval shows as "2 мин 30 с".
    /// </summary>
    public static readonly IReadOnlyList<TxIntervalOption> TxIntervalOptions = Enumerable.Range(1, 20)
        .Select(step => new TxIntervalOption(TimeSpan.FromSeconds(step * 30), FormatInterval(step * 30)))
        .ToArray();

    public static async Task<int> Main(string[] args)
    {
        DiagnosticLog.Initialize();
        ITrackerProtocol protocol = new TrackerProtocol();
        // Every argument after the port becomes a change function. A null marks an argument
        // ParseField could not read, and it stops the run before the try.
        var changes = args.Skip(1).Select(ParseField).ToArray();
        if (changes.Any(change => change is null))
        {
            Console.Error.WriteLine(Usage);
            return 1;
        }
        try
        {
            if (args.Length == 0)
            {
                foreach (var port in await protocol.IdentifyPortsAsync()) Console.WriteLine(port);
                return 0;
            }
            var block = await protocol.ReadConfigurationAsync(args[0]);
            if (changes.Length > 0)
            {
                // Changes apply left to right to the decoded block, so a repeated field takes its
                // last value. If Patch throws, the write below never runs.
                block = ConfigurationCodec.Patch(block, changes.Aggregate(ConfigurationCodec.Decode(block), (current, change) => change!(current)));
                await protocol.WriteConfigurationAsync(args[0], block);
            }
            // Decodes the block that was read or just written, so the output shows stored values,
            // such as an uppercased name, rather than the raw arguments.
            var configuration = ConfigurationCodec.Decode(block);
            Console.WriteLine($"MMSI: {configuration.Mmsi}");
            Console.WriteLine($"Название: {configuration.ShipName}");
            // First throws if the decoded interval matches none of the twenty options. The catch
            // below then reports it and exits with 1.
            Console.WriteLine($"Интервал передачи: {TxIntervalOptions.First(option => option.Value == configuration.TxInterval).Display}");
            Console.WriteLine($"Позывной: {configuration.CallSign}");
            Console.WriteLine($"Номер: {configuration.VendorNumber}");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            DiagnosticLog.Exception("COMMAND-FATAL", exception);
            return 1;
        }
    }

    /// <summary>
    /// Splits at the first '=' only, so a value may itself contain '='. Returns null when there is
    /// no '=', the key is unknown, or a number fails to parse. No range check is made here.
    /// </summary>
    private static Func<TrackerConfiguration, TrackerConfiguration>? ParseField(string argument)
    {
        var parts = argument.Split('=', 2);
        if (parts.Length != 2) return null;
        var value = parts[1];
        return parts[0] switch
        {
            "mmsi" when uint.TryParse(value, out var mmsi) => current => current with { Mmsi = mmsi },
            "name" => current => current with { ShipName = value },
            "interval" when int.TryParse(value, out var seconds) => current => current with { TxInterval = TimeSpan.FromSeconds(seconds) },
            "callsign" => current => current with { CallSign = value },
            "vendor" when uint.TryParse(value, out var vendor) => current => current with { VendorNumber = vendor },
            _ => null
        };
    }

    /// <summary>
    /// 150 splits into (2, 30) and gives "2 мин 30 с". 30 gives "30 с" and 600 gives "10 мин".
    /// </summary>
    private static string FormatInterval(int seconds) => (seconds / 60, seconds % 60) switch
    {
        (0, var rest) => $"{rest} с",
        (var minutes, 0) => $"{minutes} мин",
        (var minutes, var rest) => $"{minutes} мин {rest} с"
    };
}
