/*
 * Talks to the tracker over a serial port: it lists ports, probes them with a handshake, reads the
 * 64-byte configuration block and writes a 48-byte block back. Every operation opens its own port,
 * handshakes, exchanges one command and disposes the port, so no connection state is kept between
 * calls. Reads are repeated and merged by a bitwise majority vote that must pass
 * ConfigurationCodec.Decode, while writes are sent once. Blocking serial work runs on the thread
 * pool behind async wrappers, and cancellation is observed between individual serial reads and
 * writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GALTEREL.Programmer.Protocol;

public sealed class TrackerProtocol : ITrackerProtocol
{
    private static readonly byte[] Handshake = [0x28, 0x01, 0x42, 0x06, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30];
    private static readonly byte[] HandshakeResponse = [0x95, 0x20];
    private static readonly byte[] ReadCommand = [0x51, 0x40];
    private static readonly byte[] ReadResponse = [0x25, 0x40];
    private static readonly byte[] WriteResponse = [0x75, 0x30];
    private readonly int _operationTimeoutMs;
    private readonly int _probeTimeoutMs;

    public TrackerProtocol(TimeSpan? operationTimeout = null)
    {
        // Timeouts have a floor of 250 ms and default to 2 s, and probes use at most 700 ms. A 5 s
        // timeout gives 5000 ms for operations and 700 ms for probes, while 100 ms gives 250 ms
        // for both.
        _operationTimeoutMs = Math.Max(250, (int)(operationTimeout ?? TimeSpan.FromSeconds(2)).TotalMilliseconds);
        _probeTimeoutMs = Math.Min(_operationTimeoutMs, 700);
    }

    /// <summary>
    /// Numeric order puts COM2 before COM10. Names that yield no number sort last, then
    /// alphabetically.
    /// </summary>
    public IReadOnlyList<string> GetPortNames() => SerialPort.GetPortNames().OrderBy(PortNumber).ThenBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

    public async Task<IReadOnlyList<PortInfo>> IdentifyPortsAsync(CancellationToken cancellationToken = default)
    {
        var result = new List<PortInfo>();
        // Ports are probed one at a time, and each probe is awaited before the next port is
        // opened.
        foreach (var name in GetPortNames())
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.Add(await Task.Run(() => Probe(name, cancellationToken), cancellationToken));
        }
        // Trackers come first, because true sorts above false in descending order, then ports are
        // ordered by number.
        return result.OrderByDescending(x => x.Status == PortDeviceStatus.Tracker).ThenBy(x => PortNumber(x.Name)).ToArray();
    }

    public Task<byte[]> ReadConfigurationAsync(string portName, CancellationToken cancellationToken = default) => Task.Run(() => ReadWithRetries(portName, cancellationToken), cancellationToken);

    public Task WriteConfigurationAsync(string portName, ReadOnlyMemory<byte> configuration, CancellationToken cancellationToken = default)
    {
        if (configuration.Length < ConfigurationCodec.WriteBlockLength)
            throw new ArgumentException($"Для записи требуется не менее {ConfigurationCodec.WriteBlockLength} байт.", nameof(configuration));
        // Exactly 48 bytes are copied before the work moves to the thread pool, so later changes
        // to the caller's memory cannot alter what is sent. Any extra bytes are ignored.
        var copy = configuration[..ConfigurationCodec.WriteBlockLength].ToArray();
        DiagnosticLog.Write("WRITE", $"Port={portName}; bytes={copy.Length}");
        return Task.Run(() => WriteOnce(portName, copy, cancellationToken), cancellationToken);
    }

    private byte[] ReadWithRetries(string portName, CancellationToken token)
    {
        // A single UART transfer can occasionally corrupt an isolated byte.
        // Collect independent samples and accept only values supported by a
        // strict bitwise majority of those samples.
        const int hardwareAttempts = 7;
        const int minimumSamples = 3;
        const int targetSamples = 5;
        var samples = new List<byte[]>(targetSamples);
        Exception? lastError = null;
        for (var hardwareAttempt = 1; hardwareAttempt <= hardwareAttempts && samples.Count < targetSamples; hardwareAttempt++)
        {
            token.ThrowIfCancellationRequested();
            DiagnosticLog.Write("READ", $"Port={portName}; hardware attempt={hardwareAttempt}/{hardwareAttempts}; samples={samples.Count}");
            try
            {
                samples.Add(ReadRawOnce(portName, token));
                DiagnosticLog.Write("READ", $"Port={portName}; accepted raw sample {samples.Count}");
                // Consensus is tried only at the odd counts 3 and 5: two agreeing samples decide
                // each bit at 3, and three decide it at 5. If the 3-sample result fails Decode,
                // two more samples are gathered and the vote is retried.
                if (samples.Count is minimumSamples or targetSamples)
                {
                    var repaired = BuildBitwiseConsensus(samples);
                    try
                    {
                        // Decode is called only as validation; its result is discarded and the
                        // merged raw block is returned.
                        ConfigurationCodec.Decode(repaired);
                        DiagnosticLog.Write("READ", $"Port={portName}; consensus accepted from {samples.Count} samples");
                        LogDifferences(samples, repaired);
                        return repaired;
                    }
                    catch (InvalidDataException ex)
                    {
                        lastError = ex;
                        DiagnosticLog.Exception("READ", ex, $"Consensus from {samples.Count} samples is invalid");
                    }
                }
            }
            catch (Exception ex) when (IsRetryable(ex))
            {
                lastError = ex;
                DiagnosticLog.Exception("READ", ex, $"Port={portName}; hardware attempt={hardwareAttempt}");
            }
            // There is no pause after the last attempt because the loop ends there.
            if (hardwareAttempt < hardwareAttempts) Thread.Sleep(300);
        }
        // This is reached when attempts run out or when the 5-sample consensus is also invalid.
        // The last recorded failure becomes the inner exception.
        throw new TrackerConnectionException(
            $"Не удалось получить достоверные данные с {portName}. Успешных образцов: {samples.Count}; аппаратных попыток: {hardwareAttempts}.",
            lastError);
    }

    private byte[] ReadRawOnce(string portName, CancellationToken token)
    {
        // Each sample repeats the full open, handshake and read cycle on a newly opened port.
        using var port = Open(portName, _operationTimeoutMs);
        Thread.Sleep(100);
        EstablishConnection(port, token);
        Thread.Sleep(50);
        Write(port, ReadCommand, token);
        // The two-byte acknowledgement must match before the 64 data bytes are read. A mismatch
        // throws InvalidDataException, which ReadWithRetries counts as a failed attempt.
        Expect(port, ReadResponse, "Неверный ответ на команду чтения.", token);
        return ReadExact(port, ConfigurationCodec.ReadBlockLength, token);
    }

    private static byte[] BuildBitwiseConsensus(IReadOnlyList<byte[]> samples)
    {
        var result = new byte[ConfigurationCodec.ReadBlockLength];
        // This is a strict majority: 3 samples need 2 and 5 samples need 3. For a byte read as
        // 0x41, 0x41 and 0x43, bit 1 is set in only one sample, so the result is 0x41.
        var required = samples.Count / 2 + 1;
        for (var index = 0; index < result.Length; index++)
        {
            byte value = 0;
            for (var bit = 0; bit < 8; bit++)
            {
                var mask = 1 << bit;
                if (samples.Count(sample => (sample[index] & mask) != 0) >= required) value |= (byte)mask;
            }
            result[index] = value;
        }
        return result;
    }

    private static void LogDifferences(IReadOnlyList<byte[]> samples, byte[] consensus)
    {
        for (var sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
        {
            // Each entry reads offset:sample>consensus in hex, such as 1A:43>41.
            var differences = Enumerable.Range(0, consensus.Length)
                .Where(i => samples[sampleIndex][i] != consensus[i])
                .Select(i => $"{i:X2}:{samples[sampleIndex][i]:X2}>{consensus[i]:X2}")
                .ToArray();
            DiagnosticLog.Write("CONSENSUS", $"Sample={sampleIndex + 1}; differences={differences.Length}; {string.Join(' ', differences)}");
        }
    }

    /// <summary>
    /// This is a single attempt with no retry. A timeout or a missing acknowledgement propagates
    /// through the task returned by WriteConfigurationAsync.
    /// </summary>
    private void WriteOnce(string portName, byte[] configuration, CancellationToken token)
    {
        using var port = Open(portName, _operationTimeoutMs);
        EstablishConnection(port, token);
        Write(port, [0x55, 0x30], token);
        Write(port, configuration, token);
        Expect(port, WriteResponse, "Устройство не подтвердило запись.", token);
    }

    /// <summary>
    /// Maps each outcome to a status instead of throwing. A matching two-byte reply marks a
    /// tracker, any other reply is kept as hex detail, access denial means busy, and timeouts mean
    /// no response. A cancellation raised inside falls into the last catch and is reported as
    /// Error, and IdentifyPortsAsync checks the token again before the next port.
    /// </summary>
    private PortInfo Probe(string portName, CancellationToken token)
    {
        try
        {
            DiagnosticLog.Write("PROBE", $"Port={portName}; begin");
            using var port = Open(portName, _probeTimeoutMs);
            Write(port, Handshake, token);
            var response = ReadExact(port, HandshakeResponse.Length, token);
            return response.SequenceEqual(HandshakeResponse)
                ? new PortInfo(portName, PortDeviceStatus.Tracker)
                : new PortInfo(portName, PortDeviceStatus.OtherDevice, Convert.ToHexString(response));
        }
        catch (UnauthorizedAccessException ex) { return new PortInfo(portName, PortDeviceStatus.Busy, ex.Message); }
        catch (TimeoutException ex) { return new PortInfo(portName, PortDeviceStatus.NoResponse, ex.Message); }
        catch (IOException ex) when (IsSemaphoreTimeout(ex)) { return new PortInfo(portName, PortDeviceStatus.NoResponse, ex.Message); }
        catch (Exception ex) { return new PortInfo(portName, PortDeviceStatus.Error, ex.Message); }
    }

    private static SerialPort Open(string portName, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(portName)) throw new ArgumentException("COM-порт не выбран.", nameof(portName));
        var port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
        {
            Handshake = System.IO.Ports.Handshake.None,
            ReadTimeout = timeoutMs,
            WriteTimeout = timeoutMs,
            DtrEnable = false,
            RtsEnable = false
        };
        DiagnosticLog.Write("PORT", $"Opening {portName}; timeout={timeoutMs}ms");
        port.Open();
        DiagnosticLog.Write("PORT", $"Opened {portName}");
        // Clears any bytes left in the driver buffers so they are not read as part of the next
        // reply.
        port.DiscardInBuffer();
        port.DiscardOutBuffer();
        return port;
    }

    private static void EstablishConnection(SerialPort port, CancellationToken token)
    {
        Write(port, Handshake, token);
        Expect(port, HandshakeResponse, "Радиотрекер не подтвердил соединение.", token);
    }

    private static void Write(SerialPort port, byte[] data, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        DiagnosticLog.Write("TX", $"{port.PortName} {DiagnosticLog.Hex(data)}");
        port.Write(data, 0, data.Length);
    }

    private static void Expect(SerialPort port, byte[] expected, string message, CancellationToken token)
    {
        var response = ReadExact(port, expected.Length, token);
        if (!response.SequenceEqual(expected)) throw new InvalidDataException(message + $" Получено: {Convert.ToHexString(response)}.");
    }

    private static byte[] ReadExact(SerialPort port, int length, CancellationToken token)
    {
        var result = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            token.ThrowIfCancellationRequested();
            // SerialPort.Read may return fewer bytes than requested, so the loop accumulates until
            // the full length arrives. A blocked read ends only at ReadTimeout with a
            // TimeoutException, so cancellation is noticed between reads.
            var read = port.Read(result, offset, length - offset);
            if (read <= 0) throw new EndOfStreamException("Соединение закрыто до получения полного ответа.");
            offset += read;
        }
        DiagnosticLog.Write("RX", $"{port.PortName} {DiagnosticLog.Hex(result)}");
        return result;
    }

    private static bool IsRetryable(Exception ex) =>
        ex is TimeoutException or InvalidDataException or EndOfStreamException ||
        (ex is IOException io && IsSemaphoreTimeout(io));

    /// <summary>
    /// Such an IOException is treated like a timeout, matched either by a message containing the
    /// Russian word for semaphore or by this HResult.
    /// </summary>
    private static bool IsSemaphoreTimeout(IOException ex) =>
        ex.Message.Contains("семафор", StringComparison.OrdinalIgnoreCase) ||
        ex.HResult == unchecked((int)0x80070079);

    private static int PortNumber(string name)
    {
        // Takes everything from the first digit on, so "COM12" gives 12, while "COM3A" fails to
        // parse and sorts as int.MaxValue.
        var digits = new string(name.SkipWhile(c => !char.IsDigit(c)).ToArray());
        return int.TryParse(digits, out var value) ? value : int.MaxValue;
    }
}

/// <summary>
/// It derives from IOException, so handlers for IOException also catch it. The inner exception
/// holds the last failure recorded by ReadWithRetries.
/// </summary>
public sealed class TrackerConnectionException(string message, Exception? innerException = null) : IOException(message, innerException)
{
}
