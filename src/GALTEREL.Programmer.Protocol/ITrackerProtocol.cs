/*
 * Declares the operations for listing port names, identifying what answers on each port, and
 * reading or writing a device's configuration as raw bytes on a named port, all cancellable except
 * listing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GALTEREL.Programmer.Protocol;

public interface ITrackerProtocol
{
    IReadOnlyList<string> GetPortNames();

    Task<IReadOnlyList<PortInfo>> IdentifyPortsAsync(CancellationToken cancellationToken = default);

    Task<byte[]> ReadConfigurationAsync(string portName, CancellationToken cancellationToken = default);

    Task WriteConfigurationAsync(string portName, ReadOnlyMemory<byte> configuration, CancellationToken cancellationToken = default);
}
