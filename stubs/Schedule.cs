// Stand-in for the scheduled-timer library that Watcher names; no registry serves it. It knows
// the "Daily" base alone, the only one the MENU uses.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Schedule
{
    public class ReportEventArgs : EventArgs
    {
    }

    public class ScheduledTime
    {
        private TimeSpan TimeOfDay;

        /// <summary>
        /// Every day at the time of day that time gives; a full date-time counts by its time alone.
        /// </summary>
        public ScheduledTime(string timeBase, string time)
        {
            TimeOfDay = DateTime.Parse(time).TimeOfDay;
        }

        /// <summary>
        /// The first occurrence after the given time.
        /// </summary>
        internal DateTime NextRunTime(DateTime after)
        {
            DateTime next = after.Date + TimeOfDay;
            return next > after ? next : next.AddDays(1);
        }
    }

    public class ScheduleTimer
    {
        private class Job
        {
            public ScheduledTime Time;
            public Delegate Handler;
            public DateTime Next;
        }

        private List<Job> Jobs = new List<Job>();

        private Timer Ticker = null;

        public void AddAsyncJob(ScheduledTime time, Delegate handler)
        {
            lock (Jobs)
            {
                Jobs.Add(new Job { Time = time, Handler = handler, Next = time.NextRunTime(DateTime.Now) });
            }
        }

        public void ClearJobs()
        {
            lock (Jobs)
            {
                Jobs.Clear();
            }
        }

        public void Start()
        {
            Stop();
            Ticker = new Timer(Tick, null, 0, 1000);
        }

        public void Stop()
        {
            if (Ticker != null)
            {
                Ticker.Dispose();
                Ticker = null;
            }
        }

        /// <summary>
        /// Runs each job whose time has come on the thread pool with the tick's time, and sets
        /// it to its next occurrence.
        /// </summary>
        private void Tick(object state)
        {
            DateTime now = DateTime.Now;
            lock (Jobs)
            {
                foreach (Job job in Jobs)
                {
                    if (job.Next <= now)
                    {
                        Delegate handler = job.Handler;
                        DateTime tick = job.Next;
                        ThreadPool.QueueUserWorkItem(delegate { handler.DynamicInvoke(tick); });
                        job.Next = job.Time.NextRunTime(now);
                    }
                }
            }
        }
    }
}
