namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>Converts the sizes DigitalOcean declares to the bytes the panel reports, under the limit of the long, and none when the size is unknown or does not fit.</summary>
internal static class DigitalOceanSizes
{
    public const long BytesPerMegabyte = 1_048_576;

    public const long BytesPerGigabyte = 1_073_741_824;

    public const long BytesPerTerabyte = 1_099_511_627_776;

    public static long? MegabytesToBytes(long? megabytes)
    {
        return Scale(megabytes, BytesPerMegabyte);
    }

    public static long? GigabytesToBytes(long? gigabytes)
    {
        return Scale(gigabytes, BytesPerGigabyte);
    }

    public static long? TerabytesToBytes(double? terabytes)
    {
        return ScaleFraction(terabytes, BytesPerTerabyte);
    }

    public static long? FractionalGigabytesToBytes(double? gigabytes)
    {
        return ScaleFraction(gigabytes, BytesPerGigabyte);
    }

    /// <summary>
    /// A fractional amount, where the whole amounts have their own conversion, truncated to the bytes rather than rounded. Null when the amount is unknown, negative or reaches the range of the long.
    /// </summary>
    private static long? ScaleFraction(double? amount, long unit)
    {
        // NaN is false in every comparison, so it has to be refused on its own or it would pass
        // the range checks. The limit is an integer division, so for gigabytes anything above
        // 8_589_934_591 is refused.
        if (amount is not { } value || double.IsNaN(value) || value < 0 || value > long.MaxValue / unit)
        {
            return null;
        }

        // The cast truncates, so 1.5 gigabytes gives 1_610_612_736 bytes.
        return (long)(value * unit);
    }

    private static long? Scale(long? amount, long unit)
    {
        // Checked before multiplying so the product cannot overflow. For megabytes the limit is
        // 8_796_093_022_207.
        if (amount is not { } value || value < 0 || value > long.MaxValue / unit)
        {
            return null;
        }

        return value * unit;
    }
}
