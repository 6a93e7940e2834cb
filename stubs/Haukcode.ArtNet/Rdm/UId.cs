// Stand-in for the Haukcode.Rdm package (not served by any registry): RDM unique ids.
using System.Buffers.Binary;
using System.Globalization;

namespace Haukcode.Rdm;

/// <summary>
/// An RDM UID: a 16-bit manufacturer id and a 32-bit device id, written "MMMM:DDDDDDDD".
/// </summary>
public class UId : IEquatable<UId>
{
    public static readonly UId Empty = new(0, 0);

    public UId(ushort manufacturerId, uint deviceId)
    {
        ManufacturerId = manufacturerId;
        DeviceId = deviceId;
    }

    public ushort ManufacturerId { get; }

    public uint DeviceId { get; }

    public static UId Parse(string text)
    {
        var parts = text.Trim().Split(':');
        if (parts.Length != 2
            || !ushort.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var manufacturer)
            || !uint.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var device))
        {
            throw new FormatException($"'{text}' is not an RDM UID (MMMM:DDDDDDDD).");
        }

        return new UId(manufacturer, device);
    }

    /// <summary>Six bytes, big-endian, as RDM carries it.</summary>
    public static UId Read(ReadOnlySpan<byte> data) =>
        new(BinaryPrimitives.ReadUInt16BigEndian(data), BinaryPrimitives.ReadUInt32BigEndian(data[2..]));

    public void Write(Span<byte> data)
    {
        BinaryPrimitives.WriteUInt16BigEndian(data, ManufacturerId);
        BinaryPrimitives.WriteUInt32BigEndian(data[2..], DeviceId);
    }

    public bool Equals(UId? other) =>
        other is not null && other.ManufacturerId == ManufacturerId && other.DeviceId == DeviceId;

    public override bool Equals(object? obj) => Equals(obj as UId);

    public override int GetHashCode() => HashCode.Combine(ManufacturerId, DeviceId);

    public static bool operator ==(UId? left, UId? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(UId? left, UId? right) => !(left == right);

    public override string ToString() => $"{ManufacturerId:X4}:{DeviceId:X8}";
}

/// <summary>A UID that also addresses one sub-device of the device.</summary>
public class SubDeviceUId : UId
{
    public SubDeviceUId(ushort manufacturerId, uint deviceId, ushort subDeviceId)
        : base(manufacturerId, deviceId)
    {
        SubDeviceId = subDeviceId;
    }

    public ushort SubDeviceId { get; }
}
