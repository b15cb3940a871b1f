using System.Text;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;

/// <summary>What a droplet is created from, the same shape for a server the host is creating and one the host is taking over.</summary>
/// <param name="Name">The droplet name.</param>
/// <param name="Region">The region slug the droplet is built in.</param>
/// <param name="SizeSlug">The size slug set on the droplet.</param>
/// <param name="ImageSlug">The image slug the droplet is built from.</param>
/// <param name="ServiceId">The service tag set on the droplet for the inventory listing to find it by later.</param>
/// <param name="UserData">The cloud-init user-data the droplet is seeded with; never written out by <see cref="object.ToString"/>.</param>
/// <param name="Options">The creation options that survive the channel into the plugin's instances.</param>
internal sealed record DigitalOceanNewDroplet(
    string Name,
    string Region,
    string SizeSlug,
    string ImageSlug,
    int ServiceId,
    string UserData,
    DigitalOceanDropletOptions Options)
{
    /// <summary>Writes the members for the record's text form, with the user-data masked.</summary>
    ///
    /// <param name="builder">The text being assembled.</param>
    /// <returns>Always true, because members were written.</returns>
    private bool PrintMembers(StringBuilder builder)
    {
        // This replaces the member printer the record's generated ToString calls, so a positional
        // parameter added later stays out of the text until it is appended here too.
        builder.Append("Name = ").Append(Name);
        builder.Append(", Region = ").Append(Region);
        builder.Append(", SizeSlug = ").Append(SizeSlug);
        builder.Append(", ImageSlug = ").Append(ImageSlug);
        builder.Append(", ServiceId = ").Append(ServiceId);
        // The user-data is never appended, so anything that prints this record shows only the
        // mask.
        builder.Append(", UserData = ").Append("***");
        builder.Append(", Options = ").Append(Options);
        return true;
    }
}
