using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>An action DigitalOcean started on a droplet, with the state it reported.</summary>
internal sealed record DigitalOceanStartedAction(long Id, DigitalOceanActionState State);
