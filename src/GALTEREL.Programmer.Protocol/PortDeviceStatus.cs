/*
 * Possible results of checking a port; zero, the default value, is Unknown.
 */
namespace GALTEREL.Programmer.Protocol;

public enum PortDeviceStatus
{
    Unknown = 0,
    Tracker = 1,
    OtherDevice = 2,
    NoResponse = 3,
    Busy = 4,
    Error = 5
}
