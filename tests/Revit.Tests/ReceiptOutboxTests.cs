using System;
using System.Collections.Generic;
using Xunit;
using ZenvoFen.Companion.Revit;
using ZenvoFen.Companion.Shared;

namespace Revit.Tests
{
    public class ReceiptOutboxTests
    {
        static WireRequest Receipt(string status) => new WireRequest { Operation = "complete", Focus = new FocusRequest { Id = "f1" }, Status = status };

        [Fact]
        public void AnUnsentReceiptStaysAndARefusedOneIsDroppedAndReported()
        {
            var outbox = new ReceiptOutbox();
            var refused = new List<string>();
            outbox.Enqueue(Receipt("Succeeded"));
            outbox.Enqueue(Receipt("Failed"));

            Assert.False(outbox.Flush(r => throw new TimeoutException("Momentum Companion is not running."), refused.Add));
            Assert.False(outbox.Flush(r => null, refused.Add));
            Assert.Equal(2, outbox.Count);
            Assert.Empty(refused);

            var answers = new Queue<WireResponse>(new[] { new WireResponse { Success = false }, new WireResponse { Success = true } });
            Assert.True(outbox.Flush(r => answers.Dequeue(), refused.Add));
            Assert.Equal(0, outbox.Count);
            Assert.Equal(new[] { ReceiptOutbox.RefusedMessage }, refused);
        }

        [Fact]
        public void OnlyACompleteReceiptWithItsResultIsQueued()
        {
            var outbox = new ReceiptOutbox();
            Assert.Throws<ArgumentException>(() => outbox.Enqueue(Receipt("Pending")));
            Assert.Throws<ArgumentException>(() => outbox.Enqueue(new WireRequest { Operation = "complete", Status = "Succeeded" }));
            Assert.Throws<ArgumentException>(() => outbox.Enqueue(new WireRequest { Operation = "poll", Focus = new FocusRequest(), Status = "Failed" }));
            Assert.Equal(0, outbox.Count);
        }
    }
}
