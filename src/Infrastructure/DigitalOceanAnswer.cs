/*
 * Carries a status, response text and an optional failure from one API answer.
 */
using System.Net.Http;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;
internal sealed record DigitalOceanAnswer(int Status, string Text, DigitalOceanFailure? Failure);
