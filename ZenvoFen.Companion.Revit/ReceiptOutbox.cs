using System;
using System.Collections.Concurrent;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Revit;

/// <summary>
/// Outcome receipts destined for the server. They are made while Revit
/// holds elements dispatched from Momentum (which stays locked until that
/// exchange — and so its Revit background operation — finishes),
/// so a transient failure is not reported yet: it waits here, and the
/// addin's heartbeat timer re-sends it until the server takes it. A
/// definitive Refused answer means the server ignored the Show/LeaveAlone
/// (or clash handling is off), which no retry will change, so it is
/// reported instead of looping.
/// </summary>
internal sealed class ReceiptOutbox
{
    private readonly ConcurrentQueue<WireRequest> _pending = new();

    internal const string RefusedMessage =
        "Momentum Companion did not accept the result of the last Show in " +
        "Revit. Select the clash again to see its current state.";

    internal int Count => _pending.Count;

    internal void Enqueue(WireRequest receipt)
    {
        if (receipt is null || receipt.Operation != "complete" ||
            receipt.Focus is null ||
            receipt.Status is not ("Succeeded" or "Failed"))
        {
            throw new ArgumentException(
                "A complete receipt must state its actual result.");
        }

        _pending.Enqueue(receipt);
    }

    /// <param name="send">
    /// Delivers one receipt and returns the server's answer, or null when
    /// no answer arrived (the server may still have been reached).
    /// </param>
    /// <param name="rejected">Reports a receipt the server refused.</param>
    /// <returns>
    /// True only when the outbox is empty; false on a transport failure or
    /// a busy server — dispatch must stay locked, since the server's
    /// receipt did not complete, and the next tick retries.
    /// </returns>
    internal bool Flush(
        Func<WireRequest, WireResponse?> send,
        Action<string> rejected)
    {
        while (_pending.TryPeek(out var receipt))
        {
            WireResponse? response;
            try
            {
                response = send(receipt);
            }
            catch
            {
                return false;
            }

            if (response is null)
                // No answer may mean the receipt was applied and only the
                // answer was lost, so the queue is never cleared on it;
                // receipts are idempotent per at-least-once delivery, and
                // the server rejects a redelivered one as stale rather
                // than writing twice.
                return false;

            _pending.TryDequeue(out _);

            if (!response.Success)
                rejected(RefusedMessage);
        }

        return true;
    }
}
