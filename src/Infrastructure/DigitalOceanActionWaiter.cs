/*
 * Polls the DigitalOcean API until an action or a new droplet settles. WaitAsync re-reads an
 * action's state through ReadStateAsync until it completes, and WaitUntilCreatedAsync re-reads a
 * droplet until its status leaves New. Both fix one deadline up front and share PauseAsync, which
 * throws a timeout before sleeping the poll interval on the injected TimeProvider. Action waits
 * report problems as exceptions, while the droplet wait returns API failures as a failed result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Enums;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure.Dtos;
namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;
internal sealed class DigitalOceanActionWaiter
{
  private readonly DigitalOceanSender _sender;

  private readonly TimeProvider _time;

  public DigitalOceanActionWaiter(DigitalOceanSender sender, TimeProvider time)
  {
    _sender = sender;
    _time = time;
  }

  public async Task WaitAsync(long actionId, DigitalOceanActionState initial, TimeSpan limit, CancellationToken ct)
  {
    // The deadline is fixed once, so time spent in slow requests also counts against the limit.
    DateTimeOffset deadline = _time.GetUtcNow() + limit;
    DigitalOceanActionState state = initial;

    // The initial state is checked before any request, so an already Completed action returns with
    // no call, and a zero limit times out at the first pause.
    while (!HasCompleted(state))
    {
      await PauseAsync("get action", deadline, ct);
      state = await ReadStateAsync(actionId, ct);
    }
  }

  public async Task<DigitalOceanActionState> ReadStateAsync(long actionId, CancellationToken ct)
  {
    DigitalOceanCall call = DigitalOceanCall.Get("get action", DigitalOceanPaths.Action(actionId));
    DigitalOceanResult<DigitalOceanActionEnvelopeWire> answer = await _sender.SendAsync<DigitalOceanActionEnvelopeWire>(call, ct);
    // A send failure becomes an InvalidAnswer exception, and its own details are not carried on.
    if (answer.Failure != null)
      throw new DigitalOceanApiException(DigitalOceanApiFailureKind.InvalidAnswer, "get action", "the action could not be read");

    return DigitalOceanActionStates.Parse((answer.Value.Action ?? throw new DigitalOceanApiException(DigitalOceanApiFailureKind.InvalidAnswer, "get action", "the answer holds no action")).Status);
  }

  public async Task<DigitalOceanResult<DigitalOceanDroplet>> WaitUntilCreatedAsync(long id, CancellationToken ct)
  {
    DateTimeOffset deadline = _time.GetUtcNow() + DigitalOceanPolling.Deadline;
    while (true)
    {
      DigitalOceanCall call = DigitalOceanCall.Get("get droplet", DigitalOceanPaths.Droplet(id));
      DigitalOceanResult<DigitalOceanDropletEnvelopeWire> answer = await _sender.SendAsync<DigitalOceanDropletEnvelopeWire>(call, ct);
      if (answer.Failure is DigitalOceanFailure failure)
        return DigitalOceanResult<DigitalOceanDroplet>.Fail(failure);

      DigitalOceanDroplet droplet = DigitalOceanWireMapper.ToDroplet(answer.Value.Droplet);
      // Any status other than New counts as created and ends the wait.
      if (droplet.Status != DigitalOceanDropletStatus.New)
        return DigitalOceanResult<DigitalOceanDroplet>.Accept(droplet);

      await PauseAsync("get droplet", deadline, ct);
    }
  }

  /// <summary>
  /// Errored and Unknown end the wait by throwing instead of returning false.
  /// </summary>
  private static bool HasCompleted(DigitalOceanActionState state) => state switch
  {
    DigitalOceanActionState.Completed => true,
    DigitalOceanActionState.InProgress => false,
    DigitalOceanActionState.Errored => throw new DigitalOceanApiException(DigitalOceanApiFailureKind.ActionFailed, "get action", "the action failed"),
    DigitalOceanActionState.Unknown => throw new DigitalOceanApiException(DigitalOceanApiFailureKind.InvalidAnswer, "get action", "the action ended in a state the plugin does not know"),
    _ => throw new ArgumentOutOfRangeException(nameof(state), state, "The state is not defined."),
  };

  private async Task PauseAsync(string operation, DateTimeOffset deadline, CancellationToken ct)
  {
    // The check runs before the delay, so one more read can follow a pause that began just before
    // the deadline.
    if (_time.GetUtcNow() >= deadline)
      throw new DigitalOceanApiException(DigitalOceanApiFailureKind.ActionTimedOut, operation, "the wait did not end in time");

    // Delaying through the TimeProvider lets a fake clock drive the wait, and cancelling ct ends
    // the delay early.
    await Task.Delay(DigitalOceanPolling.Interval, _time, ct);
  }
}
