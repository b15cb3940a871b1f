/*
 * Tests the pure helpers that turn metric series and plan sizes into readings.
 * DigitalOceanWireMapper.ToSeries keeps the first and last readable sample of each series,
 * together with its label. DigitalOceanMetrics turns those series into a processor percentage or a
 * latest byte count, and DigitalOceanSizes converts plan units into bytes. Input that is
 * unreadable or out of range gives null rather than a wrong number.
 */
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Tests;

/// <summary>The processor and memory readings made from the platform's metrics.</summary>
public sealed class ReadingTests
{
    /// <summary>
    /// Builds a series from its label and its first and last samples.
    /// </summary>
    private static DigitalOceanMetricSeries Mode(string label, double first, double last) => new(label, first, last);

    [Fact]
    public void Processor_load_is_the_share_of_time_not_idle()
    {
        // Idle rose by 90 and all modes together by 90 + 8 + 2 = 100, so 10 percent of the time
        // was not idle.
        Assert.Equal(10, DigitalOceanMetrics.CpuPercent([Mode("idle", 10, 100), Mode("user", 0, 8), Mode("system", 5, 7)]));
        // Idle took 2 of 3, leaving 1/3 not idle, which rounds to two places as 33.33.
        Assert.Equal(33.33, DigitalOceanMetrics.CpuPercent([Mode("idle", 0, 2), Mode("user", 0, 1)]));
        // Time spent only in idle gives zero load.
        Assert.Equal(0, DigitalOceanMetrics.CpuPercent([Mode("idle", 0, 4)]));
    }

    [Fact]
    public void Processor_load_is_unknown_without_idle_time_or_with_a_counter_reset()
    {
        Assert.Null(DigitalOceanMetrics.CpuPercent([Mode("user", 0, 8)]));
        // User falling from 50 to 8 is a counter reset, so there is no percentage.
        Assert.Null(DigitalOceanMetrics.CpuPercent([Mode("idle", 0, 90), Mode("user", 50, 8)]));
        // No time passed in any mode, so there is nothing to divide by.
        Assert.Null(DigitalOceanMetrics.CpuPercent([Mode("idle", 5, 5), Mode("user", 3, 3)]));
    }

    [Fact]
    public void Memory_is_the_last_value_of_a_single_series()
    {
        // The last value, 2048.9, is rounded down to 2048 bytes.
        Assert.Equal(2048L, DigitalOceanMetrics.LatestBytes([Mode("7", 1024, 2048.9)]));
        // Two series are ambiguous, so there is no value.
        Assert.Null(DigitalOceanMetrics.LatestBytes([Mode("7", 1, 2), Mode("8", 1, 2)]));
        // Negative values, NaN and values beyond the range of long all give null.
        Assert.All(new[] { -1, double.NaN, 1e19 }, value => Assert.Null(DigitalOceanMetrics.LatestBytes([Mode("7", 0, value)])));
        // Used memory is the total of 1000 minus the 700 available, which gives 300; available
        // above the total, or no total, gives null.
        Assert.Equal(300L, new DigitalOceanReadings(null, 1000, 700).MemoryUsedBytes);
        Assert.Null(new DigitalOceanReadings(null, 1000, 1200).MemoryUsedBytes);
        Assert.Null(new DigitalOceanReadings(null, null, 700).MemoryUsedBytes);
    }

    [Fact]
    public void Series_keep_their_first_and_last_readable_samples()
    {
        // Each sample is a time and a value string; "x", "NaN", a bare number, an empty list and a
        // missing mode label exercise the skipping.
        var wire = JsonSerializer.Deserialize<DigitalOceanMetricsWire>("""
            {"data":{"result":[
              {"metric":{"mode":"idle"},"values":[[1,"10"],[2,"x"],[3,"30.5"]]},
              {"metric":{"mode":"user"},"values":[[1,"5"]]},
              {"metric":{},"values":[[1,"1"],[2,"2"]]},
              {"metric":{"mode":"steal"},"values":[[1,"NaN"],[2,"2"]]},
              {"metric":{"mode":"nice"},"values":[[1,1],[2,"2"]]},
              {"metric":{"mode":"irq"},"values":[]}]}}
            """)!;

        var series = DigitalOceanWireMapper.ToSeries(wire, "mode");

        // Idle skips the unreadable "x"; user's lone sample is both first and last; the unlabelled
        // series is kept with a null label; steal and nice, whose first sample is unreadable, are
        // dropped, and so is irq, which has no samples.
        Assert.Equal([Mode("idle", 10, 30.5), Mode("user", 5, 5), new DigitalOceanMetricSeries(null!, 1, 2)], series);
        // A wire with no data gives an empty list, not null.
        Assert.Empty(DigitalOceanWireMapper.ToSeries(new DigitalOceanMetricsWire(null), "mode"));
    }

    [Fact]
    public void Sizes_become_bytes_within_range()
    {
        Assert.Equal(1L << 30, DigitalOceanSizes.MegabytesToBytes(1024));
        // 1.5 × 2^30 = 1610612736.
        Assert.Equal(1_610_612_736L, DigitalOceanSizes.FractionalGigabytesToBytes(1.5));
        Assert.Equal(1L << 40, DigitalOceanSizes.TerabytesToBytes(1));
        // 8796093022208 megabytes is 2^43, and times 2^20 that would reach 2^63, past long's
        // range, so the result is null.
        Assert.All(new long?[] { null, -1, 8_796_093_022_208 }, megabytes => Assert.Null(DigitalOceanSizes.MegabytesToBytes(megabytes)));
        Assert.All(new double?[] { null, -0.5, double.NaN, 1e10 }, gigabytes => Assert.Null(DigitalOceanSizes.FractionalGigabytesToBytes(gigabytes)));
    }
}
