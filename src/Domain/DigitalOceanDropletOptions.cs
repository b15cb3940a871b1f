namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>
/// Which optional features, if any, a Droplet is created with.
/// </summary>
/// <param name="Ipv6">Give the Droplet an IPv6 address.</param>
/// <param name="Monitoring">Install the DigitalOcean monitoring agent.</param>
/// <param name="Backups">Enable weekly Droplet backups.</param>
/// <param name="VpcUuid">
/// The VPC (private network) to attach the Droplet to; <see langword="null"/> leaves the
/// Droplet on the account's default VPC.
/// </param>
internal sealed record DigitalOceanDropletOptions(bool Ipv6, bool Monitoring, bool Backups, string? VpcUuid);
