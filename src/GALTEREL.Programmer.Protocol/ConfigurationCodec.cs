/*
 * Converts between the tracker's raw configuration block and a TrackerConfiguration. Decode first
 * checks the block's length and raw contents. It then unpacks a little-endian MMSI, a 20-byte
 * ASCII name, an interval code counted in 30-second steps, a 20-bit vendor number and a six-bit
 * packed call sign. Patch validates new settings and writes them over a copy of a block read from
 * the device, so bytes it does not map keep their device values. Validate accepts only values
 * whose encoded form passes ValidateRaw, so a block produced by Patch decodes again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace GALTEREL.Programmer.Protocol;

public static class ConfigurationCodec
{
    /// <summary>
    /// A read returns 64 bytes, but TrackerProtocol.WriteConfigurationAsync sends only the first
    /// WriteBlockLength bytes, so bytes from offset 48 on are never written to the device.
    /// </summary>
    public const int ReadBlockLength = 64;
    public const int WriteBlockLength = 48;
    public const uint MaxMmsi = 999_999_999;
    /// <summary>
    /// This is the largest value that fits the 20 bits stored in bytes 25 and 26 and the low nibble
    /// of byte 27 (2^20 − 1).
    /// </summary>
    public const uint MaxVendorNumber = 1_048_575;
    private const int NameOffset = 5;
    private const int NameLength = 20;
    private const int CallSignOffset = 32;
    private const int CallSignByteLength = 6;

    public static TrackerConfiguration Decode(ReadOnlySpan<byte> data)
    {
        // Both checks run before any field is unpacked. A short span throws ArgumentException, and
        // a corrupt block throws InvalidDataException instead of producing a configuration.
        EnsureLength(data);
        ValidateRaw(data);
        var mmsi = (uint)(data[1] | data[2] << 8 | data[3] << 16 | data[4] << 24);
        var shipName = Encoding.ASCII.GetString(data.Slice(NameOffset, NameLength)).TrimEnd(' ', '\0');
        // Byte 0 counts 30-second steps, so code 4 gives 120 seconds. ValidateRaw has already
        // limited it to 1..20.
        var interval = TimeSpan.FromSeconds(data[0] * 30);
        // Only the low nibble of byte 27 belongs to the vendor number, so bytes 0x34, 0x12, 0xA5
        // give 0x51234.
        var vendor = (uint)(data[25] | (data[26] << 8) | ((data[27] & 0x0F) << 16));
        var callSign = DecodeSixBit(data.Slice(CallSignOffset, CallSignByteLength));
        return new(mmsi, shipName, interval, callSign, vendor);
    }

    public static byte[] Patch(ReadOnlySpan<byte> original, TrackerConfiguration configuration)
    {
        EnsureLength(original);
        Validate(configuration);
        // Work on a copy of the first 64 bytes so that unmapped bytes, including the high nibble
        // of byte 27, keep the values read from the device.
        var result = original.Slice(0, ReadBlockLength).ToArray();
        // Validate has limited the interval to 30..600 seconds in 30-second steps, so this yields
        // 1..20; for example, 90 seconds becomes 3.
        result[0] = checked((byte)(configuration.TxInterval.TotalSeconds / 30d));
        result[1] = (byte)configuration.Mmsi;
        result[2] = (byte)(configuration.Mmsi >> 8);
        result[3] = (byte)(configuration.Mmsi >> 16);
        result[4] = (byte)(configuration.Mmsi >> 24);
        EncodeAscii(configuration.ShipName, NameLength).CopyTo(result, NameOffset);
        result[25] = (byte)configuration.VendorNumber;
        result[26] = (byte)(configuration.VendorNumber >> 8);
        // Keep the upper four bits of byte 27 and replace only the lower four with bits 16..19 of
        // the vendor number.
        result[27] = (byte)((result[27] & 0xF0) | ((configuration.VendorNumber >> 16) & 0x0F));
        EncodeSixBit(configuration.CallSign).CopyTo(result, CallSignOffset);
        return result;
    }

    public static void Validate(TrackerConfiguration configuration)
    {
        if (configuration.Mmsi > MaxMmsi) throw new ArgumentOutOfRangeException(nameof(configuration.Mmsi), "MMSI должен содержать не более 9 цифр.");
        ValidateAscii(configuration.ShipName, NameLength, "Название");
        ValidateAscii(configuration.CallSign, 7, "Позывной");
        // Lower-case letters pass here because EncodeSixBit upper-cases before packing, which
        // keeps the accepted set equal to what ValidateRaw allows after decoding.
        if (configuration.CallSign.Any(c => !char.IsAsciiLetterOrDigit(c) && c != ' ')) throw new ArgumentException("Поле «Позывной» поддерживает только латинские буквы, цифры и пробел.");
        if (configuration.VendorNumber > MaxVendorNumber) throw new ArgumentOutOfRangeException(nameof(configuration.VendorNumber), $"Номер должен быть от 0 до {MaxVendorNumber}.");
        var seconds = configuration.TxInterval.TotalSeconds;
        // The modulo check rejects values between steps, such as 45 seconds, which the one-byte
        // step count cannot represent.
        if (seconds < 30 || seconds > 600 || seconds % 30 != 0)
            throw new ArgumentOutOfRangeException(nameof(configuration.TxInterval), "Интервал должен быть от 30 секунд до 10 минут с шагом 30 секунд.");
    }

    /// <summary>
    /// Checks the interval, MMSI, name and call sign. The vendor number needs no check because 20
    /// bits cannot exceed MaxVendorNumber.
    /// </summary>
    private static void ValidateRaw(ReadOnlySpan<byte> data)
    {
        var code = data[0];
        if (code is < 1 or > 20) throw new InvalidDataException($"Повреждённый блок: неверный код интервала 0x{code:X2}.");
        var mmsi = data[1] | (data[2] << 8) | (data[3] << 16) | (data[4] << 24);
        if ((uint)mmsi > MaxMmsi) throw new InvalidDataException("Повреждённый блок: MMSI находится вне допустимого диапазона.");
        var name = data.Slice(NameOffset, NameLength);
        // Zero bytes are tolerated as padding; Decode trims them only from the end of the name.
        foreach (var item in name)
            if (item != 0 && (item < 0x20 || item > 0x7E))
                throw new InvalidDataException("Повреждённый блок: название содержит недопустимые байты.");
        var callSign = DecodeSixBit(data.Slice(CallSignOffset, CallSignByteLength));
        // A NUL character inside the call sign survives DecodeSixBit's trim and fails this check.
        if (callSign.Any(c => !char.IsAsciiLetterUpper(c) && !char.IsAsciiDigit(c) && c != ' '))
            throw new InvalidDataException("Повреждённый блок: позывной содержит недопустимые символы.");
    }

    private static void EnsureLength(ReadOnlySpan<byte> data)
    {
        if (data.Length < ReadBlockLength) throw new ArgumentException($"Требуется блок длиной не менее {ReadBlockLength} байт.", nameof(data));
    }

    private static byte[] EncodeAscii(string value, int length)
    {
        ValidateAscii(value, length, "Значение");
        // Pre-fill with spaces so shorter values are padded; "SEA" fills 3 bytes followed by 17
        // spaces. ValidateAscii has already guaranteed the value fits.
        var result = Enumerable.Repeat((byte)' ', length).ToArray();
        Encoding.ASCII.GetBytes(value.ToUpperInvariant()).CopyTo(result, 0);
        return result;
    }

    private static void ValidateAscii(string value, int maxLength, string field)
    {
        if (value.Length > maxLength) throw new ArgumentException($"Поле «{field}» содержит больше {maxLength} символов.");
        if (value.Any(c => c is < ' ' or > '~')) throw new ArgumentException($"Поле «{field}» поддерживает только латинские ASCII-символы.");
    }

    /// <summary>
    /// Unpacks 6-bit codes least-significant bit first, so 6 bytes yield 8 codes. Codes with bit
    /// 0x20 clear get 0x40 added back, turning 0x01 into 'A'. Codes 0x20..0x3F map straight to
    /// space, digits and punctuation, and code 0 stays NUL. The string is reversed because
    /// EncodeSixBit stores the last character first, and padding is then trimmed from both ends.
    /// </summary>
    private static string DecodeSixBit(ReadOnlySpan<byte> source)
    {
        var value = new byte[source.Length * 8 / 6];
        for (var index = 0; index < value.Length; index++)
        {
            var bit = index * 6;
            var offset = bit / 8;
            var shift = bit % 8;
            var current = (source[offset] >> shift) & 0x3F;
            // A code that straddles a byte boundary takes its high bits from the next byte. Index
            // 1 starts at bit 6, so it takes 2 bits from byte 0 and 4 bits from byte 1.
            if (shift + 6 > 8) current |= (source[offset + 1] << (8 - shift)) & 0x3F;
            value[index] = (byte)(current != 0 && (current & 0x20) == 0 ? current | 0x40 : current);
        }
        return new string(Encoding.ASCII.GetString(value)
            .Reverse()
            .ToArray())
            .Trim(' ', '\0', '@');
    }

    /// <summary>
    /// Packs the call sign, padded to 7 characters and reversed, into 42 bits of a 6-byte array.
    /// Bits 42..47 stay zero, and DecodeSixBit reads that eighth code as NUL and trims it.
    /// </summary>
    private static byte[] EncodeSixBit(string value)
    {
        ValidateAscii(value, 7, "Позывной");
        var characters = value.ToUpperInvariant()
            .PadRight(7, ' ')
            .Reverse()
            .Select(c => (byte)(c & 0x3F))
            .ToArray();
        var result = new byte[CallSignByteLength];
        for (var index = 0; index < characters.Length; index++)
        {
            var bit = index * 6;
            var offset = bit / 8;
            var shift = bit % 8;
            result[offset] |= (byte)(characters[index] << shift);
            if (shift + 6 > 8) result[offset + 1] |= (byte)(characters[index] >> (8 - shift));
        }
        return result;
    }
}
