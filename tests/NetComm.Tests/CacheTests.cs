/*
 * Drives the cache helpers through extension methods on string keys. They cover memory int and
 * string values that lapse after their seconds, typed and file reads that keep their first value,
 * CheckInteval recompute and removal, and a call counter that forgets entries past its timeout.
 * Two tests run a saving or removing thread against reads for 1.5 seconds and assert each read
 * still gets the expected value.
 */
using System;
using System.Threading;
using Melmeza.UitilityFrame.Cache;
using Xunit;

namespace NetComm.Tests
{
    public class CacheTests : TestBase
    {
        [Fact]
        public void MemoryIntAndStrValuesLiveForTheirSecondsAndASaveRestartsTheClock()
        {
            string gone = Key(), kept = Key();
            Assert.Equal(-1, gone.MemerKeyValueGetInt(-1));
            // "gone" holds both an int and a string for 1 second each.
            gone.MemerKeyValueSaveInt(5, 1);
            gone.MemerKeyValueSaveStr("five", 1);
            // Saving "kept" again with 60 restarts its clock, so 7 outlives the first 1-second
            // save.
            kept.MemerKeyValueSaveInt(6, 1);
            kept.MemerKeyValueSaveInt(7, 60);
            Assert.Equal(5, gone.MemerKeyValueGetInt(-1));
            Assert.Equal("five", gone.MemerKeyValueGetStr("none"));
            // Both reads fall back to their defaults once the 1-second values lapse.
            Assert.True(WaitUntil(() => gone.MemerKeyValueGetInt(-1) == -1 && gone.MemerKeyValueGetStr("none") == "none", 4000));
            Assert.Equal(7, kept.MemerKeyValueGetInt(-1));
        }

        [Fact]
        public void TypedCacheKeepsTheFirstValueForItsMinutesUntilSavedAgain()
        {
            var k = Key();
            // The first read stores its default 3, so the later default 4 is ignored until Save
            // replaces the value.
            Assert.Equal(3, k.MemerKeyValueGet<int>("3"));
            Assert.Equal(3, k.MemerKeyValueGet<int>("4"));
            k.MemerKeyValueSave<int>("4");
            Assert.Equal(4, k.MemerKeyValueGet<int>("9"));

            var f = Key();
            f.SaveFileValueByKeyAndType("7");
            // The typed file read keeps the 7 it first got even after the value is saved as 8,
            // while the untyped read below sees 8.
            Assert.Equal(7, f.FileKeyValueEx<int>("1"));
            f.SaveFileValueByKeyAndType("8");
            Assert.Equal(7, f.FileKeyValueEx<int>("1"));
            Assert.Equal("8", f.FileKeyValueEx("1"));

            int calls = 0;
            var c = Key();
            // Within the interval of 1 the second factory never runs, so "b" is not returned and
            // calls stays 1.
            Assert.Equal("a", c.GetCacheDataByIntevalT<string>(() => { calls++; return "a"; }, 1));
            Assert.Equal("a", c.GetCacheDataByIntevalT<string>(() => { calls++; return "b"; }, 1));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void TypedCacheReadStaysSafeWhileAnotherThreadSavesTheKey()
        {
            var k = Key();
            var stop = DateTime.Now.AddSeconds(1.5);
            // The saver keeps writing the same "7" while the main loop reads, so any other read
            // result would come from the race.
            var saver = new Thread(() => { while (DateTime.Now < stop) k.MemerKeyValueSave<long>("7"); }) { IsBackground = true };
            saver.Start();
            while (DateTime.Now < stop) Assert.Equal(7L, k.MemerKeyValueGet<long>("7"));
            saver.Join();
        }

        [Fact]
        public void CheckIntevalRecomputesOnlyWhenOlderThanItsMinutesOrRemoved()
        {
            var k = Key();
            int n = 0;
            Func<object> next = () => Interlocked.Increment(ref n);
            // Interval 1 reuses the value 1, and interval 0 forces a recompute to 2.
            Assert.Equal(1, k.GetCacheDataByInteval(next, 1));
            Assert.Equal(1, k.GetCacheDataByInteval(next, 1));
            Assert.Equal(2, k.GetCacheDataByInteval(next, 0));
            Assert.Equal(2, k.GetCacheDataByInteval(next, 0, true)); // old value now, refreshed behind
            // The background refresh started on the line above is what produces 3 here.
            Assert.True(WaitUntil(() => (int)k.GetCacheDataByInteval(next, 1) == 3, 3000));
            // Removing by a header equal to the key drops it, so the next read recomputes 4.
            CheckInteval.RemoveCacheKeyByHeader(k);
            Assert.Equal(4, k.GetCacheDataByInteval(next, 1));

            var e = Key();
            Assert.Equal("x", e.GetCacheDataByIntevalEx(() => "x", 0));
            Assert.Equal("x", e.GetCacheDataByIntevalEx(() => "y", 0)); // only the minute sweep or a removal drops it
            CheckInteval.RemoveCacheKey(e);
            Assert.Equal("y", e.GetCacheDataByIntevalEx(() => "y", 0));
        }

        [Fact]
        public void CheckIntevalReadsStaySafeWhileOtherThreadsAddAndRemoveKeys()
        {
            var k = Key();
            var stop = DateTime.Now.AddSeconds(1.5);
            var writer = new Thread(() =>
            {
                while (DateTime.Now < stop)
                {
                    var n = Key();
                    n.GetCacheDataByIntevalEx(() => 1, 1);
                    CheckInteval.RemoveCacheKey(n);
                    // The writer keeps removing k as well, so the reads below see both cached and
                    // recomputed values, which are always 1.
                    CheckInteval.RemoveCacheKey(k);
                }
            }) { IsBackground = true };
            writer.Start();
            while (DateTime.Now < stop)
            {
                Assert.Equal(1, k.GetCacheDataByInteval(() => 1, 1));
                Assert.Equal(1, k.GetCacheDataByIntevalEx(() => 1, 1));
                CheckInteval.RemoveCacheKeyByHeader(k + "-");
            }
            writer.Join();
        }

        [Fact]
        public void CallCounterDropsEntriesOlderThanItsTimeout()
        {
            // This counter has a timeout of 1 and its own key.
            var cal = new CacheCalCountHelper(1, Key());
            cal.AddKey("a");
            cal.AddKey("a");
            cal.AddKey("b");
            Assert.Equal(2, cal.GetCount("a"));
            // The sum is 2 after three adds, one per distinct key "a" and "b" rather than per
            // call.
            Assert.Equal(2, cal.GetSumCount());
            cal.RemoveKey("b");
            Assert.Equal(0, cal.GetCount("b"));
            Thread.Sleep(1100);
            // After sleeping past the 1-second timeout, only this fresh "a" survives the sweep,
            // leaving a count of 1 and a sum of 1.
            cal.AddKey("a");
            cal.AutoRemoveKey();
            Assert.Equal(1, cal.GetCount("a"));
            Assert.Equal(1, cal.GetSumCount());
        }
    }
}
