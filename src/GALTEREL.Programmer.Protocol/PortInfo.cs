/*
 * Result of probing one serial port. DisplayName gives a Russian label for each status, any
 * unlisted status shows as unchecked, and ToString returns that label for display in lists.
 */
namespace GALTEREL.Programmer.Protocol;

public sealed record PortInfo(string Name, PortDeviceStatus Status, string? Detail = null)
{
    public string DisplayName => Status switch
    {
        PortDeviceStatus.Tracker => $"{Name} — радиотрекер Б-1",
        PortDeviceStatus.OtherDevice => $"{Name} — другое устройство",
        PortDeviceStatus.NoResponse => $"{Name} — нет ответа",
        PortDeviceStatus.Busy => $"{Name} — порт занят",
        PortDeviceStatus.Error => $"{Name} — ошибка порта",
        _ => $"{Name} — не проверен"
    };

    public override string ToString() => DisplayName;
}
