/*
 * Tests TrialStore in a temporary data folder, with the expected behaviour given by the
 * assertions: the demo starts only when asked and runs thirty days, setting the clock back blocks
 * it for good, and deleting or damaging the record does not give a fresh start.
 */
using System;
using System.IO;
using Xunit;

namespace TaltaTra.Tests
{
    public class TrialTests
    {
        private const string Device = "TT-0000-1111-2222-3333-4444-5555-6666-7777";
        private static readonly DateTime Now = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void DemoStartsOnRequestAndCountsItsThirtyDays()
        {
            using (var folder = new TempFolder())
            {
                var store = new TrialStore(Path.Combine(folder.Path, "Data"), Device);
                // Checking with false on a new store returns null, so no demo exists until a check
                // passes true.
                Assert.Null(store.Check(Now, false));
                Assert.Equal(30, store.Check(Now, true).DaysLeft(Now));
                TrialStatus later = store.Check(Now.AddDays(10.5), false);
                Assert.True(later.Active(Now.AddDays(10.5)));
                // At 10.5 days, 19.5 days remain, and the test expects 20, so a part day counts as
                // a whole day left.
                Assert.Equal(20, later.DaysLeft(Now.AddDays(10.5)));
                TrialStatus expired = store.Check(Now.AddDays(30), false);
                Assert.False(expired.Active(Now.AddDays(30)));
                // At exactly thirty days the demo is no longer active and shows 0 days, not a
                // negative count.
                Assert.Equal(0, expired.DaysLeft(Now.AddDays(30)));
            }
        }

        [Fact]
        public void ClockSetBackBlocksTheDemoForGood()
        {
            using (var folder = new TempFolder())
            {
                var store = new TrialStore(Path.Combine(folder.Path, "Data"), Device);
                store.Check(Now, true);
                Assert.True(store.Check(Now.AddDays(2), false).Active(Now.AddDays(2)));
                // Once day 2 has been seen, a check on day 1 counts as the clock going back and
                // marks the record blocked.
                Assert.True(store.Check(Now.AddDays(1), false).Blocked);
                // Moving on to day 3 does not lift the block, though day 3 would otherwise still
                // be inside the thirty days.
                Assert.False(store.Check(Now.AddDays(3), false).Active(Now.AddDays(3)));
            }
        }

        [Fact]
        public void DamagedOrDeletedRecordDoesNotRestartTheDemo()
        {
            using (var folder = new TempFolder())
            {
                string root = Path.Combine(folder.Path, "Data");
                var store = new TrialStore(root, Device);
                store.Check(Now, true);
                File.Delete(Path.Combine(root, "Demo.dat"));
                // After Demo.dat is deleted, a new request a day later keeps the first start time
                // instead of starting again.
                Assert.Equal(Now, store.Check(Now.AddDays(1), true).Started);
                File.WriteAllText(Path.Combine(root, "Demo.dat"), "kaputt");
                // A record file with unreadable content blocks the demo even when a start is
                // requested.
                Assert.True(store.Check(Now.AddDays(1), true).Blocked);
            }
        }
    }
}
