namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>One page of a listing, the answer to asking which droplets or reserved IPs exist.</summary>
/// <typeparam name="T">The kind of record the page holds.</typeparam>
/// <param name="Items">The records on this page.</param>
/// <param name="NextPage">The page to ask for next, or none when this was the last.</param>
/// <param name="Total">How many records exist across every page, when the API says so.</param>
internal sealed record DigitalOceanPage<T>(
    IReadOnlyList<T> Items,
    int? NextPage,
    int? Total);
