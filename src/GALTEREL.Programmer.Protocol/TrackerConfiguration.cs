/*
 * Decoded tracker settings; ConfigurationCodec.Validate enforces their ranges.
 */
using System;

namespace GALTEREL.Programmer.Protocol;

public sealed record TrackerConfiguration(uint Mmsi, string ShipName, TimeSpan TxInterval, string CallSign, uint VendorNumber);
