using System;
using System.Threading;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A long-running job that can be asked to stop and that reports its phases and progress.
    /// Stopping is cooperative: the job polls IsAbortRequested.
    /// </summary>
    public interface IAbortableAction
    {
        bool IsAbortRequested();
        void RequestAbort();
        void StartPhase(string phaseName);
        void Progress(long done, long total);
    }

    /// <summary>
    /// One scheduled run of a background job, as the scheduler knows it.
    /// </summary>
    public interface IAsyncAction
    {
    }

    /// <summary>
    /// The registration of a running or waiting background job: who started it, when, its
    /// attempt, phase, progress, abort request and, once finished, its result.
    /// </summary>
    public class AsyncActionRegistration : IAbortableAction
    {
        private readonly string _actionName;
        private readonly string _source;
        private readonly IAsyncAction _action;
        private int _abortRequested;
        private long _progressDone;
        private long _progressTotal;

        public AsyncActionRegistration(string actionName, string source, IAsyncAction action)
        {
            _actionName = actionName;
            _source = source;
            _action = action;
            StartTime = DateTime.Now;
            InProgress = true;
        }

        public string ActionName
        {
            get { return _actionName; }
        }

        /// <summary>
        /// The caller that registered the job.
        /// </summary>
        public string Source
        {
            get { return _source; }
        }

        public DateTime StartTime { get; private set; }
        public DateTime? FinishTime { get; set; }
        public bool InProgress { get; set; }
        public bool Waiting { get; set; }
        public DateTime? WaitingUntil { get; set; }
        public int Attempt { get; set; }
        public TimeSpan? Timeout { get; set; }

        public bool Result { get; set; }
        public string Error { get; set; }
        public string Details { get; set; }

        public string LastStartedPhase { get; private set; }
        public DateTime? LastPhaseStartTime { get; private set; }

        public long ProgressDone
        {
            get { return Interlocked.Read(ref _progressDone); }
        }

        public long ProgressTotal
        {
            get { return Interlocked.Read(ref _progressTotal); }
        }

        public bool IsAbortRequested()
        {
            return Volatile.Read(ref _abortRequested) != 0;
        }

        public void RequestAbort()
        {
            Interlocked.Exchange(ref _abortRequested, 1);
        }

        public void StartPhase(string phaseName)
        {
            LastStartedPhase = phaseName;
            LastPhaseStartTime = DateTime.Now;
        }

        public void Progress(long done, long total)
        {
            Interlocked.Exchange(ref _progressDone, done);
            Interlocked.Exchange(ref _progressTotal, total);
        }

        public override string ToString()
        {
            string state = InProgress ? (Waiting ? "waiting" : "running") : "finished";
            string res = string.Format("{0} [{1}] from {2}, started {3:yyyy-MM-dd HH:mm:ss}, attempt {4}",
                _actionName, state, _source, StartTime, Attempt);
            if (!string.IsNullOrEmpty(LastStartedPhase))
                res += ", phase " + LastStartedPhase;
            if (ProgressTotal > 0)
                res += string.Format(", progress {0}/{1}", ProgressDone, ProgressTotal);
            if (FinishTime.HasValue)
                res += string.Format(", finished {0:yyyy-MM-dd HH:mm:ss}, result {1}", FinishTime.Value, Result);
            if (!string.IsNullOrEmpty(Error))
                res += ", error: " + Error;
            return res;
        }
    }
}
