/*
 * Tests the timing helpers: scheduled tasks matched by a time format, a background
 * start/work/complete sequence, a paced action queue, periodic cached actions, waits with a
 * timeout and a result callback, and invokers that catch or rewrap exceptions. The tests on the
 * shared AutoDoWork.Instance set doTime to MinValue in finally so their tasks never fire again.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Melmeza.UitilityFrame.Cache;
using Melmeza.UitilityFrame.CommonTools;
using Melmeza.UitilityFrame.Tools;
using Xunit;

namespace NetComm.Tests
{
    public class ScheduledWorkTests : TestBase
    {
        [Fact]
        public void AutoDoWorkRunsOnlyTasksWhoseTimeMatchesNowInTheirFormat()
        {
            var w = AutoDoWork.Instance;
            var ran = new ManualResetEventSlim();
            // Formatted with "HH", an hour ahead never equals the current hour. Formatted with
            // "yyyy", now matches the current year.
            w.AddTask(Key(), DateTime.Now.AddHours(1), () => { }, "HH");
            w.AddTask(Key(), DateTime.Now, ran.Set, "yyyy");
            // The two tasks just added, the last two in the list.
            Work other = w.workList[^2], task = w.workList[^1];
            other.lastDoWorkDateTime = task.lastDoWorkDateTime = DateTime.MinValue; // as if never run
            try
            {
                Assert.True(ran.Wait(5000));
                Assert.True((DateTime.Now - task.lastDoWorkDateTime).TotalSeconds < 5); // blocks a rerun this minute
                Assert.Equal(DateTime.MinValue, other.lastDoWorkDateTime); // checked earlier in the same pass
            }
            finally
            {
                task.doTime = other.doTime = DateTime.MinValue; // never matches again
            }
        }

        [Fact]
        public void AutoDoWorkTakesNewTasksWhileItsThreadWalksTheList()
        {
            // A fresh instance whose thread walks the list while this thread keeps adding to it.
            var w = new AutoDoWork();
            var stop = DateTime.Now.AddSeconds(2.2); // two passes of the thread
            try
            {
                while (DateTime.Now < stop)
                {
                    // Tasks with a MinValue time never match and only lengthen the list.
                    for (int i = 0; i < 10; i++) w.AddTask("never", DateTime.MinValue, () => { }, "yyyy");
                    Thread.Sleep(1);
                }
                var ran = new ManualResetEventSlim();
                w.AddTask(Key(), DateTime.Now, ran.Set, "yyyy");
                // Reset as if never run, so the new task is due on the next pass.
                w.workList[^1].lastDoWorkDateTime = DateTime.MinValue;
                Assert.True(ran.Wait(5000));
            }
            finally
            {
                // Cleared under a lock on the list itself, since the worker thread may still be
                // walking it.
                lock (w.workList) w.workList.Clear();
            }
        }

        [Fact]
        public void BackgroundWorkerRunsStartThenWorkThenCompleteEvenAfterAnError()
        {
            var steps = new ConcurrentQueue<string>();
            var done = new ManualResetEventSlim();
            // The work step throws, and the complete step must still run after start and work, in
            // that order.
            MyBackgroundWorker.Run(() => steps.Enqueue("start"),
                () => { steps.Enqueue("work"); throw new Exception("x"); },
                () => { steps.Enqueue("complete"); done.Set(); });
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { "start", "work", "complete" }, steps.ToArray());
        }

        [Fact]
        public void QueueRunsOneActionPerIntervalInOrderAndSurvivesErrors()
        {
            var q = new DoWorkInQue();
            var order = new ConcurrentQueue<int>();
            var done = new ManualResetEventSlim();
            var sw = Stopwatch.StartNew();
            q.Enque(() => order.Enqueue(1));
            // The throwing action is skipped, and the third still runs after it.
            q.Enque(() => throw new InvalidOperationException());
            q.Enque(() => { order.Enqueue(3); done.Set(); });
            Assert.True(done.Wait(6000));
            // At least 1900 ms before the third action shows the actions are spaced out rather
            // than run back to back.
            Assert.True(sw.ElapsedMilliseconds >= 1900);
            Assert.Equal(new[] { 1, 3 }, order.ToArray());
            // Null once all queued actions have been taken.
            Assert.Null(q.Deque());
        }

        [Fact]
        public void CacheDoActionRunsAtOnceAndAgainOnlyWhenItsPeriodHasPassed()
        {
            new CacheDoAction(); // an earlier instance: the worker must check the actions of every instance
            var a = new CacheDoAction();
            int due = 0, hourly = 0;
            var again = new ManualResetEventSlim();
            // Both actions run once at once on AddAction. The period-0 action comes due again,
            // while the period-60 one does not within the test. The failure of the hourly action
            // does not stop the due action.
            a.AddAction(() => { if (Interlocked.Increment(ref due) == 2) again.Set(); }, 0, "due");
            a.AddAction(() => { hourly++; throw new Exception("fails"); }, 60, "hourly");
            Assert.Equal(1, due);
            Assert.Equal(1, hourly);
            Assert.True(again.Wait(8000)); // the worker looks every 5 s
            // Still 1: the hourly action is not rerun within its period, although it threw.
            Assert.Equal(1, hourly);
        }

        [Fact]
        public void SetTimeOutWaitsForTheResultAndHandsItToTheCallback()
        {
            var item = SetTimeOutLib.NewItem;
            var sw = Stopwatch.StartNew();
            // Blocks until returnObject is set by the pool thread after 200 ms, well before the
            // 10000 timeout.
            item.SetTimeOut(() => ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(200); item.returnObject = "ok"; }), 10000);
            Assert.Equal("ok", item.returnObject);
            Assert.True(sw.ElapsedMilliseconds < 5000);

            var got = new BlockingCollection<object>();
            var set = SetTimeOutLib.NewItem;
            // The callback receives the returnObject the action set, here 42.
            set.SetTimeOut(() => set.returnObject = 42, o => got.Add(o ?? "null"));
            Assert.True(got.TryTake(out var v, 5000));
            Assert.Equal(42, v);

            var failing = SetTimeOutLib.NewItem; // a throwing callback is logged, the process goes on (checked during the wait below)
            failing.SetTimeOut(() => failing.returnObject = 1, o => { got.Add(o); throw new InvalidOperationException("callback"); });
            Assert.True(got.TryTake(out v, 5000));

            sw.Restart();
            // The action never sets returnObject, so after the 300 ms timeout the callback gets
            // null.
            SetTimeOutLib.NewItem.SetTimeOut(() => { }, o => got.Add(o ?? "null"), null, 300);
            Assert.True(got.TryTake(out v, 5000));
            Assert.Equal("null", v);
            Assert.True(sw.ElapsedMilliseconds >= 300);
        }

        [Fact]
        public void SafeInvokerReturnsDefaultAndReportsOrRethrowsTheFailure()
        {
            Exception seen = null;
            // A handler that receives each exception, while the call returns the default value.
            var inv = MySafeInvoker.CreateNewManualHandleExceptionInstance(ex => seen = ex);
            Assert.Equal(5, inv.SafeInvoke(() => 5));
            Assert.Equal(0, inv.SafeInvoke<int>(() => throw new InvalidOperationException("bad")));
            Assert.Equal("bad", seen.Message);
            Assert.Equal(0, inv.SafeInvoke<int, int>(x => throw new InvalidOperationException("bad1"), 1));
            Assert.Equal("bad1", seen.Message);
            inv.SafeInvokeAction<int, int>((x, y) => throw new InvalidOperationException("bad2"), 1, 2);
            Assert.Equal("bad2", seen.Message);

            // This instance rethrows as a plain Exception wrapping the original, with a message
            // starting with the inner message and a fixed suffix.
            var thrower = MySafeInvoker.CreateNewThrowExceptionInstance();
            var wrapped = Assert.Throws<Exception>(() => thrower.SafeInvokeAction(() => throw new InvalidOperationException("inner")));
            Assert.IsType<InvalidOperationException>(wrapped.InnerException);
            Assert.StartsWith("inner,调用函数[", wrapped.Message);
            Assert.Throws<Exception>(() => thrower.SafeInvoke<int, int>(x => throw new InvalidOperationException("inner"), 1));
        }
    }
}
