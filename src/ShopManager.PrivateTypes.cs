/*
 * Coordinates the shop's background actions so that related jobs do not overlap, and adds small
 * helper types for country defaults, product filters, level timestamps and template file tracking.
 * Each AsyncAction picks a RunLocker and a list of other lockers it must wait for. The RunLocker
 * is shared by action type, by event name, or is a MultiRunLocker per async action name.
 * startOrWaitAsync then delays, skips, waits or retries, takes its own lock, runs the supplied
 * delegate and unlocks. Three pieces of locker state carry the handshake between actions: the lock
 * count (something is running), the waiting flag (an action is parked on a delay or a wait) and
 * the pending flag (a wait has ended and the lock is about to be taken). A failed run schedules
 * itself again on a background task after ten seconds, for at most three runs in total.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataExchange.SearchEngines;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager : IDisposable, IBaseShopManager
    {
        #region private types

        private partial class RunLocker : LockLong
        {
            /// <summary>
            /// Set only when Lock moves the counter to 1, so it records when the first stacked
            /// holder started; TryLock does not touch it.
            /// </summary>
            private LockDateTime _startTime = new LockDateTime();
            /// <summary>
            /// Raised while an action sits in a planned delay or in waitForLockRelease; other
            /// actions read it to skip duplicate requests or to hold back dependants.
            /// </summary>
            private LockBool _waiting = new LockBool(false);
            /// <summary>
            /// Raised when a wait has just ended and the action is about to take the lock; TryLock
            /// clears it, and IsPending drops it after 10 seconds.
            /// </summary>
            private LockBool _pending = new LockBool(false);
            /// <summary>
            /// Time the pending flag was last raised, read only by IsPending to age the flag out.
            /// </summary>
            private LockDateTime _pendingStart = new LockDateTime();

            public RunLocker(string name)
            {
                _name = name;
            }

            /// <summary>
            /// The timeout bounds how long waitForLockRelease keeps waiting on this locker before
            /// the waiting action gives up.
            /// </summary>
            public RunLocker(string name, TimeSpan timeout) : this(name)
            {
                _timeout = timeout;
            }

            /// <summary>
            /// Unlike TryLock this increments unconditionally, so several holders can stack, and
            /// each needs its own Unlock. Clearing the waiting flag mirrors what a successful
            /// TryLock does.
            /// </summary>
            public void Lock(string targetID)
            {
                long n = this.Inc();
                ResetWaiting(targetID);

                // Only the first holder stamps the start time; later stacked holders keep the
                // earlier stamp.
                if (n == 1L)
                    _startTime.DateTime = DateTime.Now;
            }

            public string Name { 
                get 
                { 
                    return _name; 
                } 
                private set 
                { 
                    _name = value; 
                } 
            }

            /// <summary>
            /// Copied into the run registration by startOrWaitAsync, and read by waitForLockRelease
            /// to stop waiting on this locker.
            /// </summary>
            public TimeSpan? Timeout
            {
                get { return _timeout; }
            }

            /// <summary>
            /// In the base class any non-zero count means locked.
            /// </summary>
            public virtual bool IsLocked()
            {
                return !this.IsZero();
            }

            public bool IsWaiting()
            {
                return _waiting.Bool;
            }

            /// <summary>
            /// The base locker ignores the target, so a wait for any target counts; MultiRunLocker
            /// narrows this to the given target.
            /// </summary>
            public virtual bool IsWaitingForTarget(string targetID)
            {
                return IsWaiting();
            }

            /// <summary>
            /// Reading the flag can clear it. Once more than 10 seconds have passed since
            /// SetPending, the flag is dropped before it is returned. Callers that poll this in a
            /// loop therefore cannot spin forever on a handoff that never came.
            /// </summary>
            public bool IsPending()
            {
                if (_pending.Bool)
                {
                    // when pending for more than 10 seconds, the change was not used for some reason - we will reset it
                    if ((DateTime.Now - _pendingStart.DateTime).TotalSeconds > 10)
                        _pending.Bool = false;
                }

                return _pending.Bool;
            }

            /// <summary>
            /// Succeeds only when the count is exactly 0, setting it to 1 in one atomic step; any
            /// holder, including one stacked through Lock, makes it fail. On success the pending
            /// handoff is consumed and the waiting flag is cleared.
            /// </summary>
            public virtual bool TryLock(string targetID)
            {
                long result = System.Threading.Interlocked.CompareExchange(ref this._value, 1, 0);

                if (result == 0)
                {
                    ResetPending();
                    ResetWaiting(targetID);
                    return true;
                }
                else
                    return false;
            }

            /// <summary>
            /// Decrements only when non-zero, so an extra Unlock does not push the count below
            /// zero.
            /// </summary>
            public virtual void Unlock(string targetID)
            {
                if (!this.IsZero())
                    this.Dec();
            }

            /// <summary>
            /// Entering a wait ends any earlier pending handoff, since the action is now marked as
            /// waiting instead.
            /// </summary>
            internal virtual void SetWaiting(string targetID)
            {
                _waiting.Change(true);
                ResetPending();
            }

            internal virtual void ResetWaiting(string targetID)
            {
                _waiting.Change(false);
            }

            /// <summary>
            /// Used when a wait ends. Pending is raised before waiting is cleared, so the action
            /// still looks busy to others between the end of its wait and its TryLock.
            /// </summary>
            internal void ResetWaitingWithPending(string targetID)
            {
                SetPending();
                _waiting.Change(false);
            }

            /// <summary>
            /// The start time is written before the flag, so IsPending measures its 10 seconds from
            /// this call.
            /// </summary>
            internal void SetPending()
            {
                _pendingStart.DateTime = DateTime.Now;
                _pending.Change(true);
            }

            internal void ResetPending()
            {
                _pending.Change(false);
            }
        }

        /// <summary>
        /// Allows a given number of holders at once for the same async action name. It tracks
        /// waiting per target ID, so a waiter for one target does not make requests for other
        /// targets skip.
        /// </summary>
        private class MultiRunLocker : RunLocker
        {
            /// <summary>
            /// Fixed when the locker for a name is first created; getRunLockerForAsyncAction passes
            /// 5.
            /// </summary>
            private int _maxRunCount = 1;
            /// <summary>
            /// Target IDs currently waiting on this locker; the bool values are never read.
            /// </summary>
            private ConcurrentDictionary<string, bool> _waitingTargets = new ConcurrentDictionary<string, bool>();

            public MultiRunLocker(string name, int maxRunCount) : base(name)
            {
                _maxRunCount = maxRunCount;
            }

            /// <summary>
            /// Counts as locked only when the run limit is reached, so dependants waiting on this
            /// lock are not held back by a single running instance.
            /// </summary>
            public override bool IsLocked()
            {
                // With the 5 used for async actions, the threshold passed here is 4.
                return IsHigherThen(_maxRunCount - 1);
            }
           
            /// <summary>
            /// The count rises only while it is below the limit, via IncrementIfLessThan, instead
            /// of the base compare-and-swap from 0.
            /// </summary>
            public override bool TryLock(string targetID)
            {
                bool result = IncrementIfLessThan(_maxRunCount);

                if (result)
                {
                    ResetPending(); 
                    ResetWaiting(targetID); 
                }

                return result;
            }

            /// <summary>
            /// Also drops this target's waiting entry, without touching the shared waiting flag.
            /// </summary>
            public override void Unlock(string targetID)
            {
                base.Unlock(targetID);

                bool temp;
                _waitingTargets.TryRemove(targetID, out temp);
            }

            /// <summary>
            /// True only if the shared flag is up and this exact target is registered as waiting.
            /// </summary>
            public override bool IsWaitingForTarget(string targetID)
            {
                bool result = IsWaiting();
                if (result)
                {
                    result = _waitingTargets.ContainsKey(targetID);
                }

                return result;
            }

            /// <summary>
            /// The shared flag is raised before the target is added.
            /// </summary>
            internal override void SetWaiting(string targetID)
            {
                base.SetWaiting(targetID);
                _waitingTargets.TryAdd(targetID, true);
            }

            /// <summary>
            /// Clears the shared flag only if this target was registered and was the last one. A
            /// target that was not registered leaves everything as is, as happens when TryLock runs
            /// for a target that never waited.
            /// </summary>
            internal override void ResetWaiting(string targetID)
            {
                bool temp;
                if (_waitingTargets.TryRemove(targetID, out temp))
                {
                    if (_waitingTargets.Count == 0)
                        base.ResetWaiting(targetID);
                }
            }
        }

        /// <summary>
        /// Outcome of one run of an async action, also returned for runs that never started;
        /// Skipped or Cancelled then says why.
        /// </summary>
        [Serializable()]
        public class AsyncActionResult
        {
            /// <summary>
            /// Stays false for skipped or cancelled requests and for runs that ended in an
            /// exception.
            /// </summary>
            public bool Result = false;
            public string Message;
            public string Details;
            public Exception Error;
            /// <summary>
            /// When set on a failed result, the action is not scheduled again and the result is
            /// marked Cancelled.
            /// </summary>
            public bool RepeatDisabled = false;

            /// <summary>
            /// Filled from the run registration after the delegate returns.
            /// </summary>
            public string LastPhase { get; internal set; }
            public bool Skipped { get; internal set; }
            public bool Cancelled { get; internal set; }
            public bool Aborted { get; internal set; }

            /// <summary>
            /// Produces, for example, "Result: False, Message: x, Repeat disabled". The error text
            /// is added only when an exception is attached, and the repeat note only on failure.
            /// </summary>
            public override string ToString()
            {
                string result = "Result: " + this.Result.ToString() + ", Message: " + Message;
                if (this.Error != null)
                    result += ", Error: " + this.Error.ToString();

                if (!this.Result && RepeatDisabled)
                    result += ", Repeat disabled";

                return result;
            }
        }

        /// <summary>
        /// One request to run a background action. The constructor resolves the action's own
        /// locker, an optional in-place lock and the lockers it must wait for. StartOrWaitAsync
        /// then carries the request through delay, waiting, locking and running.
        /// </summary>
        private class AsyncAction : IAsyncAction
        {
            private AsyncActionTypeEnum _type;
            private string _actionName;
            /// <summary>
            /// Set only for PROCESSASYNCACTION, from the parameters; it keys the MultiRunLocker for
            /// that action name.
            /// </summary>
            private string _asyncActionName;
            /// <summary>
            /// Assigned only for PROCESSASYNCACTION and left null otherwise; only MultiRunLocker
            /// uses it as a key, and only that type gets one.
            /// </summary>
            private string _targetID;

            private RunLocker _runLocker;       
            /// <summary>
            /// A second lock shared with the search-engine export; while it is held, the action
            /// postpones itself by 30 seconds.
            /// </summary>
            private RunLock _inplaceRunLock;

            private InShopModuleParametersTable _parameters;
            private Func<InShopModuleParametersTable, AsyncActionRegistration, ILogger, Task<AsyncActionResult>> _callProc;
            private string _caller;
            private ILogger _logger;
            /// <summary>
            /// These initial lists are replaced in the constructor.
            /// </summary>
            private List<AsyncActionTypeEnum> _waitForActions = new List<AsyncActionTypeEnum>();
            private List<RunLocker> _waitForLocks = new List<RunLocker>();

            /// <summary>
            /// Order matters here. _type is set before EnsureParameters reads it, and _runLocker is
            /// set before GetWaitForLocks compares against it.
            /// </summary>
            internal AsyncAction(AsyncActionTypeEnum type, InShopModuleParametersTable parameters, Func<InShopModuleParametersTable, AsyncActionRegistration, ILogger, Task<AsyncActionResult>> callProc, string caller, ILogger logger)
            {
                _type = type;
                _actionName = type.ToString();
                _parameters = EnsureParameters(parameters);

                // Async actions get a per-name MultiRunLocker allowing 5 runs. Their display name
                // gains the target: action "Sync" with target "42" becomes "Sync(42)".
                if (_type == AsyncActionTypeEnum.PROCESSASYNCACTION)
                {
                    _targetID = _parameters.GetValue("@_Async_ActionTargetID", string.Empty);
                    _asyncActionName = _parameters.GetValue("@_Async_ActionName", string.Empty);
                    if (!string.IsNullOrEmpty(_asyncActionName))
                    {
                        var name = _asyncActionName;
                        if (!string.IsNullOrEmpty(_targetID))
                            name += string.Format("({0})", _targetID);

                        _actionName = name;
                    }

                    _runLocker = getRunLockerForAsyncAction(_asyncActionName, 5);
                }
                else if (type == AsyncActionTypeEnum.EVENT || type == AsyncActionTypeEnum.PRODUCTEVENT)
                {
                    _runLocker = getRunLockerForEvent(_parameters.GetValue("EventName", "Event"));
                }
                else
                    _runLocker = getRunLockerByType(type);

                // Only the two XML generation types get an in-place lock.
                _inplaceRunLock = getInplaceRunLockByType(type);

                _waitForActions = GetWaitForListByType(type);
                _waitForLocks = GetWaitForLocks(_waitForActions);

                _callProc = callProc;
                _caller = caller;
                _logger = logger;
            }

            /// <summary>
            /// Creates an empty table for null. For the small-changes XML it adds smallchangeonly =
            /// true unless the caller already set that key, and the passed table itself is
            /// modified.
            /// </summary>
            private InShopModuleParametersTable EnsureParameters(InShopModuleParametersTable parameters)
            {
                if (parameters == null)
                    parameters = new InShopModuleParametersTable();

                if (_type == AsyncActionTypeEnum.GENERATESMALLCHANGESXML)
                {
                    if (!parameters.ContainsKey("smallchangeonly"))
                        parameters.Add("smallchangeonly", true);
                }

                return parameters;
            }

            /// <summary>
            /// Dependency table listing which action types must be idle before this type may start.
            /// EVENT, PROCESSASYNCACTION and types not listed here wait for nothing.
            /// </summary>
            private static List<AsyncActionTypeEnum> GetWaitForListByType(AsyncActionTypeEnum type)
            {
                List<AsyncActionTypeEnum> result = new List<AsyncActionTypeEnum>();
                switch (type)
                {
                    case AsyncActionTypeEnum.PRODUCTEVENT:
                        result.Add(AsyncActionTypeEnum.AUTOGROUPING);
                        result.Add(AsyncActionTypeEnum.PRICEPRECALCULATION);
                        result.Add(AsyncActionTypeEnum.PRODUCTSAVERULES);
                        break;

                    case AsyncActionTypeEnum.EVENT:
                    case AsyncActionTypeEnum.PROCESSASYNCACTION:
                        break;

                    case AsyncActionTypeEnum.GENERATESMALLCHANGESXML:
                        result.Add(AsyncActionTypeEnum.AUTOGROUPING);
                        result.Add(AsyncActionTypeEnum.GENERATEXML);
                        result.Add(AsyncActionTypeEnum.INITCOMBINEDPROPERTIES);
                        result.Add(AsyncActionTypeEnum.PRICEPRECALCULATION);
                        result.Add(AsyncActionTypeEnum.LOADCURRENCYRATES);
                        result.Add(AsyncActionTypeEnum.PRODUCTSAVERULES);
                        break;

                    case AsyncActionTypeEnum.GENERATEXML:
                        result.Add(AsyncActionTypeEnum.AUTOGROUPING);
                        result.Add(AsyncActionTypeEnum.GENERATESMALLCHANGESXML);
                        result.Add(AsyncActionTypeEnum.INITCOMBINEDPROPERTIES);
                        result.Add(AsyncActionTypeEnum.PRICEPRECALCULATION);
                        result.Add(AsyncActionTypeEnum.LOADCURRENCYRATES);
                        result.Add(AsyncActionTypeEnum.PRODUCTSAVERULES);
                        break;

                    case AsyncActionTypeEnum.INITCOMBINEDPROPERTIES:
                        result.Add(AsyncActionTypeEnum.AUTOGROUPING);
                        result.Add(AsyncActionTypeEnum.PRICEPRECALCULATION);
                        result.Add(AsyncActionTypeEnum.PRODUCTSAVERULES);
                        break;

                    case AsyncActionTypeEnum.PRECALCCOMBINEDPROPERTIES:
                        result.Add(AsyncActionTypeEnum.AUTOGROUPING);
                        result.Add(AsyncActionTypeEnum.INITCOMBINEDPROPERTIES);
                        result.Add(AsyncActionTypeEnum.PRICEPRECALCULATION);
                        result.Add(AsyncActionTypeEnum.PRODUCTSAVERULES);
                        break;

                    case AsyncActionTypeEnum.PRICEPRECALCULATION:
                        result.Add(AsyncActionTypeEnum.AUTOGROUPING);
                        result.Add(AsyncActionTypeEnum.LOADCURRENCYRATES);
                        result.Add(AsyncActionTypeEnum.PRODUCTSAVERULES);
                        break;

                    case AsyncActionTypeEnum.AUTOGROUPING:
                        result.Add(AsyncActionTypeEnum.PRODUCTSAVERULES);
                        break;

                    case AsyncActionTypeEnum.CLEARCACHE:
                        result.Add(AsyncActionTypeEnum.PRODUCTSAVERULES);
                        break;

                    // DOWNLOADPRODUCTFILES lists itself; GetWaitForLocks then drops that entry
                    // because it is the action's own locker.
                    case AsyncActionTypeEnum.DOWNLOADPRODUCTFILES:
                        result.Add(AsyncActionTypeEnum.DOWNLOADPRODUCTFILES);
                        break;
                }

                return result;
            }

            /// <summary>
            /// Maps the dependency types to lockers and removes the action's own locker. For
            /// GENERATEXML, the GENERATESMALLCHANGESXML entry resolves to the same _generateXmlLock
            /// and is therefore dropped.
            /// </summary>
            private List<RunLocker> GetWaitForLocks(List<AsyncActionTypeEnum> types)
            {
                List<RunLocker> result = new List<RunLocker>();
                foreach (AsyncActionTypeEnum action in types)
                {
                    var locker = getRunLockerByType(action);
                    // This is a reference comparison; types mapped to the same static field yield
                    // the same object.
                    if (locker != _runLocker)
                        result.Add(locker);
                }

                return result;
            }

            private static RunLock getInplaceRunLockByType(AsyncActionTypeEnum type)
            {
                switch (type)
                {
                    case AsyncActionTypeEnum.GENERATEXML:
                    case AsyncActionTypeEnum.GENERATESMALLCHANGESXML:
                        return SearchEngineSettings.MainLock;

                    default:
                        return null;
                }
            }

            /// <summary>
            /// EVENT and PRODUCTEVENT are not handled here and would throw; the constructor sends
            /// them to getRunLockerForEvent first.
            /// </summary>
            private static RunLocker getRunLockerByType(AsyncActionTypeEnum type)
            {
                switch (type)
                {
                    case AsyncActionTypeEnum.GENERATESMALLCHANGESXML:
                        return _generateXmlLock;

                    case AsyncActionTypeEnum.GENERATEXML:
                        return _generateXmlLock;

                    case AsyncActionTypeEnum.INITCOMBINEDPROPERTIES:
                        return _initCombinedPropertiesLock;

                    case AsyncActionTypeEnum.PRECALCCOMBINEDPROPERTIES:
                        return _precalcCombinedPropertiesLock;

                    case AsyncActionTypeEnum.PRICEPRECALCULATION:
                        return _pricePrecalculationLock;

                    case AsyncActionTypeEnum.PRODUCTSAVERULES:
                        return _productSaveRulesLock;

                    case AsyncActionTypeEnum.RELOADPICKUPPOINTS:
                        return _reloadPickupPointsLock;

                    case AsyncActionTypeEnum.LOADCURRENCYRATES:
                        return _loadCurrencyRatesLock;

                    case AsyncActionTypeEnum.CLEARCACHE:
                        return _clearCacheLock;

                    case AsyncActionTypeEnum.AUTOGROUPING:
                        return _autogroupingLock;

                    case AsyncActionTypeEnum.REMINDABANDONEDCARTS:
                        return _remindCartsLock;

                    case AsyncActionTypeEnum.PROCESSASYNCACTION:
                        return null;

                    case AsyncActionTypeEnum.DELETEREMOVEDPRODUCTFILES:
                        return _deleteRemovedFilesLock;

                    case AsyncActionTypeEnum.DOWNLOADPRODUCTFILES:
                        return _downloadProductFilesLock;

                    default:
                        throw new ArgumentException("Unknown async action type " + type.ToString());

                }

            }

            /// <summary>
            /// GetOrAdd keeps the first locker stored for a name; the instance built on later calls
            /// is discarded.
            /// </summary>
            private static RunLocker getRunLockerForEvent(string eventName)
            {
                if (eventName == null)
                    return null;

                var result = ShopManager._eventsLocks.GetOrAdd(eventName, new RunLocker(eventName));

                return result;
            }

            /// <summary>
            /// The run limit takes effect only when a name is first seen; later calls with another
            /// count get the existing locker.
            /// </summary>
            private static RunLocker getRunLockerForAsyncAction(string actionName, int maxRunCount)
            {
                if (actionName == null)
                    return null;

                var result = ShopManager._asyncActionsLocks.GetOrAdd(actionName, new MultiRunLocker(actionName, maxRunCount));
                return result;
            }

            #region IAsyncAction

            public string ActionName
            {
                get { return _actionName; }
            }

            public string TargetID
            {
                get { return _targetID; }
            }

            public int ID { get; internal set; }

            #endregion

            internal async Task<AsyncActionResult> StartOrWaitAsync()
            {
                return await StartOrWaitAsync(0);
            }

            /// <summary>
            /// Enters the shared routine as attempt 1 with planning logs enabled.
            /// </summary>
            internal async Task<AsyncActionResult> StartOrWaitAsync(int delay)
            {
                return await startOrWaitAsync(delay, true, 1);
            }

            /// <summary>
            /// Returns the delegate's result when a run happens, and otherwise the not-run result
            /// for skips, cancellations and exceptions. Recursive calls restart all checks after a
            /// delay, a held in-place lock or a lost lock race, carrying the attempt number along.
            /// </summary>
            private async Task<AsyncActionResult> startOrWaitAsync(int delay, bool logDelay, int attempt)
            {
                AsyncActionResult notRun = new AsyncActionResult();
                notRun.Result = false;

                try
                {
                    // With a delay, the run is only planned if no other request is already waiting
                    // for this target.
                    if (delay > 0)
                    {
                        if (!_runLocker.IsWaitingForTarget(_targetID))
                        {
                            if (logDelay)
                            {
                                if (attempt <= 1)
                                    WriteLog("Planning action " + ActionName + " after " + delay + " seconds");
                                else
                                {
                                    WriteLog("Planning " + attempt + ". attempt for action " + ActionName + " after " + delay + " seconds");
                                }
                            }

                            // The waiting registration makes the planned run and its start time
                            // visible while it sleeps.
                            DateTime waitUntil = DateTime.Now.AddSeconds(delay);
                            var waitingReg = RegisterWaitingAction(ActionName, _caller, this, waitUntil);
                            waitingReg.Attempt = attempt;

                            // Waiting stays raised for the whole delay, so repeated requests for
                            // the same target are skipped instead of queued.
                            _runLocker.SetWaiting(_targetID);
                            try
                            {
                                await Task.Delay(delay * 1000);
                            }
                            finally
                            {
                                UnregisterWaitingAction(waitingReg);

                                // Pending is raised before waiting is cleared, so dependants keep
                                // seeing this action as busy until it locks. On a MultiRunLocker,
                                // ResetWaiting also removes the target entry.
                                _runLocker.SetPending();
                                _runLocker.ResetWaiting(_targetID);
                            }

                            // After the delay, all checks start over with no delay and the same
                            // attempt number.
                            return await startOrWaitAsync(0, false, attempt);
                        }
                        else
                        {
                            WriteLog("Skipping action " + ActionName + " because the same is already waiting .");
                            notRun.Message = "Another task " + ActionName + " is already waiting";
                            notRun.Skipped = true;
                            // A skipped request drops the pending flag, so dependants are not held
                            // back by a run that will not happen.
                            _runLocker.ResetPending();
                            return notRun;
                        }
                    }
                    else
                    {
                        // A request for a target that already has a waiter is dropped rather than
                        // run twice.
                        if (_runLocker.IsWaitingForTarget(_targetID))
                        {
                            WriteLog("Skipping action " + ActionName + " because the same action is already waiting.");
                            notRun.Message = "Another task " + ActionName + " is already waiting";
                            notRun.Skipped = true;
                            _runLocker.ResetPending();
                            return notRun;
                        }


                        bool canContinue = true;

                        // Dependencies are checked in list order. A busy one makes this action
                        // wait for it, unless this action is already waiting, and then the loop
                        // moves on to the next dependency without re-checking earlier ones.
                        foreach (RunLocker waitForLock in _waitForLocks)
                        {
                            var state = "";

                            // wait for pending break (pending for other lock)
                            while (waitForLock.IsPending())
                                await Task.Delay(100);

                            // Spinning on pending comes first, so a dependency caught between its
                            // wait and its TryLock is seen as locked, not idle.
                            if (waitForLock.IsLocked())
                            {
                                state = "locked";
                                canContinue = false;
                            }
                            else if (waitForLock.IsWaiting())
                            {
                                state = "waiting";
                                canContinue = false;
                            }

                            if (!canContinue)
                            {
                                // Only one waiter per target is allowed; if this locker already
                                // has one, this request is skipped.
                                bool canPostpone = !_runLocker.IsWaitingForTarget(_targetID);
                                if (canPostpone)
                                {
                                    WriteLog("Cannot run action " + ActionName + " because " + waitForLock.Name + " is " + state + ". Replanning for another 30 s.");

                                    canContinue = await waitForLockRelease(waitForLock, attempt);
                                    if (!canContinue)
                                    {
                                        notRun.Message = "waiting for " + waitForLock.Name + " cancelled";
                                        _runLocker.ResetPending();
                                        notRun.Cancelled = true;
                                        return notRun;
                                    }
                                }
                                else
                                {
                                    WriteLog("Skipping action " + ActionName + " because " + waitForLock.Name + " is " + state + ". The same action is already waiting.");
                                    notRun.Message = "Another task " + ActionName + " is already waiting";
                                    _runLocker.ResetPending();
                                    notRun.Skipped = true;
                                    return notRun;
                                }
                            }
                        }


                        // Checked again because waiting on dependencies can take long enough for
                        // another request to start waiting on this target.
                        if (_runLocker.IsWaitingForTarget(_targetID))
                        {
                            _runLocker.ResetPending();
                            WriteLog("Skipping action " + ActionName + " because the same action is already waiting.");
                            notRun.Message = "Another task " + ActionName + " is already waiting";
                            notRun.Skipped = true;
                            return notRun;
                        }
                        
                        bool inplaceLocked = _inplaceRunLock != null && _inplaceRunLock.IsLocked();

                        if (inplaceLocked)
                        {
                            // Replans 30 seconds later with the next attempt number, which also
                            // writes a planning log.
                            return await startOrWaitAsync(30, true, attempt + 1);
                        }

                        // TryLock fails whenever any holder exists; for a MultiRunLocker it fails
                        // only when the limit is reached.
                        bool locked = _runLocker.TryLock(_targetID);

                        if (!locked)
                        {
                            WriteLog("Cannot run action " + ActionName + " because the same action is already running. Replanning...");

                            // Waits for this action's own locker to be released. Attempts below
                            // 100 then retry at once with a higher number, and attempt 100 gives
                            // up as cancelled.
                            canContinue = await waitForLockRelease(_runLocker, attempt);
                            if (!canContinue)
                            {
                                notRun.Message = "waiting for " + _runLocker.Name + " cancelled";
                                notRun.Cancelled = true;
                                return notRun;
                            }

                            if (attempt < 100)
                            {
                                return await startOrWaitAsync(0, true, attempt + 1);
                            }
                            else
                            {
                                notRun.Message = "Cannot obtain lock for " + ActionName ?? "";
                                notRun.Cancelled = true;
                                return notRun;
                            }
                        }

                        try
                        {
                            AsyncActionResult result;

                            // The registration takes the attempt number and the locker's timeout,
                            // which others can see while the delegate runs.
                            var runReg = registerAsyncAction(ActionName, _caller, this);
                            try
                            {
                                runReg.Attempt = attempt;
                                runReg.Timeout = _runLocker.Timeout;

                                WriteLog("Starting action " + ActionName + "...");

                                // An exception from the delegate passes through the unregister and
                                // unlock finally blocks to the outer catch. That catch logs it and
                                // returns the not-run result.
                                result = await _callProc.Invoke(_parameters, runReg, _logger);
                                result.LastPhase = runReg.LastStartedPhase;

                                WriteLog("Finished action " + ActionName + ", returns " + result.ToString());

                                runReg.Result = result.Result;
                                if (!result.Result)
                                {
                                    if (result.Error != null)
                                        runReg.Error = result.Error.Message;
                                    else
                                        runReg.Error = result.Message;

                                    runReg.Details = result.Details;

                                    // Worked case: run 1 fails and run 2 is planned 10 seconds
                                    // later; run 2 fails and run 3 is planned; if run 3 fails it
                                    // is marked Cancelled. Lock retries also raise the attempt
                                    // number, which leaves fewer repeats.
                                    if (!result.RepeatDisabled && attempt <= 2 && !runReg.IsAbortRequested())
                                    {
                                        invokeRepeat(attempt + 1);
                                    }
                                    else
                                    {
                                        result.Cancelled = true;
                                    }
                                }
                                else
                                {
                                    // On success the message is stored in the registration's Error
                                    // field as well.
                                    runReg.Error = result.Message;
                                    runReg.Details = result.Details;
                                }

                            }
                            finally
                            {
                                unregisterAsyncAction(runReg);
                            }

                            // v daném bodu workera NELZE vyhodit vyjímku, protože ji nebude nikdo chytat
                            // a aplikace pak hodí vyjímku neošetřenou v jakémsikoliv vlákně (app.Error)
                            // vyjímka se tedy channí jen ve StartOrWaitAsync

                            return result;
                        }
                        finally
                        {
                            // musim odemykat v nejvnitrnejsim bloku, protoze pri invokeRepeat se ames jeste muzu vracet...
                            _runLocker.Unlock(_targetID);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions end here, so none escape to the caller; the pending flag is
                    // dropped because no run will follow.
                    _logger.Write("startOrWaitAsync(" + ActionName + ")", ex);

                    _runLocker.ResetPending();
                }

                return notRun;
            }

            /// <summary>
            /// Pending is raised before the background task starts and before the finally block
            /// unlocks, so dependants keep treating this action as busy. The repeat is not awaited;
            /// its outcome only reaches the log.
            /// </summary>
            private void invokeRepeat(int attempt)
            {
                _runLocker.SetPending();

                Task.Run(async () => await startOrWaitAsync(10, true, attempt));
            }

            /// <summary>
            /// Marks this action's own locker as waiting, registers a visible waiting entry and
            /// polls once a second. Returns false when an abort is requested, or when the elapsed
            /// time since registration exceeds the timeout of the locker being waited on.
            /// </summary>
            private async Task<bool> waitForLockRelease(RunLocker waitForLock, int attempt)
            {
                _runLocker.SetWaiting(_targetID);
                try
                {
                    AsyncActionRegistration waitReg = RegisterWaitingAction(ActionName, _caller + ".waiting for " + waitForLock.Name);
                    try
                    {
                        waitReg.Attempt = attempt;
                        // When waiting on its own locker, the action ignores that locker's waiting
                        // flag, because this method has just raised it itself.
                        while (waitForLock.IsLocked() || (waitForLock != _runLocker && waitForLock.IsWaiting()) || waitForLock.IsPending())
                        {
                            await Task.Delay(1000);
                            if (waitReg.IsAbortRequested())
                                return false;

                            if (waitForLock.Timeout.HasValue)
                            {
                                var elapsed = DateTime.Now - waitReg.StartTime;
                                if (elapsed > waitForLock.Timeout.Value)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    finally
                    {
                        UnregisterWaitingAction(waitReg);
                    }

                    return true;
                }
                finally
                {
                    // Runs on every exit, including abort and timeout, turning the wait into a
                    // pending handoff that TryLock consumes or that IsPending drops after 10
                    // seconds.
                    _runLocker.ResetWaitingWithPending(_targetID);
                }
            }
            /// <summary>
            /// Does nothing without a logger; messages get a "&gt;&gt;&gt;" prefix to set them
            /// apart in the log.
            /// </summary>
            private void WriteLog(string message)
            {
                if (_logger != null)
                {
                    _logger.Write(">>> " + message);
                }
            }
        }


        /// <summary>
        /// Groups the start, last check, end time, in-progress flag and message of a system error;
        /// the wrapper fields are null until assigned.
        /// </summary>
        private class SystemErrorRegistration
        {
            public LockDateTime StartTime;
            public LockDateTime LastCheck;
            public LockBool InProgress;
            public LockDateTime EndTime;
            public string Message;
        }

		/// <summary>
		/// Defaults applied to a visitor by country code, with a per-country map that falls back to
		/// the general currency and language.
		/// </summary>
		internal class TargetCountryByIPSetting
        {
            public bool SetLanguage = true;
            public bool SetCurrency = true;

            public string DefCurrencyCode = "EUR";
            public string DefLangCode = "EN";

            public Dictionary<string, string> DefCurrencyCodeForCountry = new Dictionary<string, string>();
            public Dictionary<string, string> DefLangCodeForCountry = new Dictionary<string, string>();

            public TargetCountryByIPSetting()
            {
                DefCurrencyCodeForCountry.Add("CZ", "CZK");
                DefCurrencyCodeForCountry.Add("SK", "CZK");

                DefLangCodeForCountry.Add("CZ", "SK");
                DefLangCodeForCountry.Add("SK", "CS");

            }

            /// <summary>
            /// Lookup with fallback: "SK" gives "CZK", while a code not in the map, such as "DE",
            /// gives "EUR". A null country code makes ContainsKey throw.
            /// </summary>
            internal string GetDefCurrencyCode(string countryCode)
            {
                if (DefCurrencyCodeForCountry.ContainsKey(countryCode))
                    return DefCurrencyCodeForCountry[countryCode];
                else
                    return DefCurrencyCode;
            }

            /// <summary>
            /// Same fallback pattern for languages: a code not in the map returns DefLangCode, "EN"
            /// by default.
            /// </summary>
            internal string GetDefLangCode(string countryCode)
            {
                if (DefLangCodeForCountry.ContainsKey(countryCode))
                    return DefLangCodeForCountry[countryCode];
                else
                    return DefLangCode;
            }
        }

        /// <summary>
        /// Rights-holder filters where adding a filter removes the filters it replaces.
        /// </summary>
        private class FilterForRightsHolderList : List<FilterForRightsHolder>
        {
            /// <summary>
            /// False when any stored filter replaces the candidate; Add does not call this check
            /// itself.
            /// </summary>
            public bool getCanAddFilter(FilterForRightsHolder aFilter)
            {
                foreach (FilterForRightsHolder eFilter in this)
                {
                    if (eFilter.Replaces(aFilter))
                        return false;
                }

                return true;
            }

            /// <summary>
            /// The loop runs backwards so that RemoveAt does not shift entries not yet visited. The
            /// item is added even if a stored filter replaces it. Since this hides List.Add, calls
            /// made through a List&lt;FilterForRightsHolder&gt; reference use the base Add instead.
            /// </summary>
            public new void Add(FilterForRightsHolder item)
            {
                for (int i = Count - 1; i >= 0; i--)
                {
                    var existing = this[i];
                    if (item.Replaces(existing))
                        this.RemoveAt(i);
                }

                base.Add(item);
            }

            /// <summary>
            /// Picks the allow filters that may override the given disabling filter. With
            /// priority_higher the allow filter's priority must be at least as high,
            /// priority_higher_strict needs a strictly higher priority, and rh_strict needs the same
            /// rights holder.
            /// </summary>
            internal FilterForRightsHolderList SelectAllowingFiltersForFilter(FilterForRightsHolder disablingFilter)
            {
                // The result is filled through this class's Add, so a filter that a later selected
                // filter replaces drops out of the result.
                var result = new FilterForRightsHolderList();
                foreach (var f in this)
                {
                    if (f.FilterType == EnumFilterType.allow)
                    {
                        bool add = false;
                        // Example with a disabling priority of 5 and an allow priority of 5:
                        // priority_higher adds the filter, while priority_higher_strict does not.
                        // Modes missing from the switch leave add false.
                        switch (f.Mode2)
                        {
                            case FilterForRightsHolder.EnumFilterOverrideMode.none:
                                add = true;
                                break;
                            case FilterForRightsHolder.EnumFilterOverrideMode.priority_higher:
                                add = f.Priority >= disablingFilter.Priority;
                                break;
                            case FilterForRightsHolder.EnumFilterOverrideMode.priority_higher_strict:
                                add = f.Priority > disablingFilter.Priority;
                                break;
                            case FilterForRightsHolder.EnumFilterOverrideMode.rh_strict:
                                add = f.IDRightsHolder == disablingFilter.IDRightsHolder;
                                break;
                        }

                        if (add)
                            result.Add(f);
                    }
                }

                return result;
            }

        }

        /// <summary>
        /// Pairs one disabling filter with the enabling filters that can override it for an
        /// account.
        /// </summary>
        internal class FilterForAccount
        {
            public FilterForRightsHolder DisablingFilter { get; private set; }
            public List<FilterForRightsHolder> EnablingFilters { get; private set; } 

            public FilterForAccount(FilterForRightsHolder disablingFilter)
            {
                this.DisablingFilter = disablingFilter;
                this.EnablingFilters = new List<FilterForRightsHolder>();
            }

            /// <summary>
            /// Disabled only if the disabling filter matches and no enabling filter does. With an
            /// empty enabling list, every product the disabling filter matches is disabled.
            /// </summary>
            internal bool IsProductDisabled(Product product)
            {
                bool res = false;
                if (DisablingFilter.MatchesProduct(product))
                {
                    res = true;
                    foreach (var filter in EnablingFilters)
                    {
                        if (filter.MatchesProduct(product))
                        {
                            res = false;
                            break;
                        }
                    }
                    
                }

                return res;
            }
        }

        /// <summary>
        /// A product is enabled unless some entry disables it; an empty list enables everything,
        /// and the first disabling entry ends the scan.
        /// </summary>
        internal class FiltersForAccountList : List<FilterForAccount>
        {
            internal bool IsProductEnabled(Product product)
            {
                foreach (var f in this)
                {
                    if (f.IsProductDisabled(product))
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Pairs a JavaScript event name with the handler text for it.
        /// </summary>
        public class JSEventHandler
        {
            public string EventName { get; private set; }
            public string EventHandler { get; private set; }

            public JSEventHandler(string name, string handler)
            {
                this.EventName = name;
                this.EventHandler = handler;
            }
        }

        /// <summary>
        /// Per-level timestamps where an older time never replaces a newer one.
        /// </summary>
        private class UpdateTimeForLevelsDict : ConcurrentDictionary<int, DateTime>
        {
            public void Update(int idLevel, DateTime time)
            {
                this.AddOrUpdate(idLevel,
                    time,
                    (k, v) => time > v ? time : v
                    );
            }

            /// <summary>
            /// Null when no time was ever recorded for the level.
            /// </summary>
            public DateTime? GetTime(int idLevel)
            {
                DateTime res;
                if (TryGetValue(idLevel, out res))
                    return res;
                else
                    return null;
            }
        }

        /// <summary>
        /// Paths, existence and timestamps of a template file and of its processed version.
        /// </summary>
        private class PhysFileInfo
        {
            public string VirtualPath { get; set; }
            public string PhysPath { get; set; }
            public bool Exists { get; set; }
            public DateTime LastModified { get;set; }

            public bool ProcessedVersionRequired { get; set; }
            public bool ProcessedVersionExists { get; set; }
            public DateTime? ProcessedVersionTime { get;set; }
        }
        /// <summary>
        /// Template file info keyed by string, together with the time from which processed versions
        /// count as valid.
        /// </summary>
        private class TemplatePathsInfoList : ConcurrentDictionary<string, PhysFileInfo>
        {
            public DateTime ProcessedVersionsValidSince
            {
                get
                {
                    return _ProcessedVersionsValidSince.DateTime;
                }
                set
                {
                    _ProcessedVersionsValidSince.DateTime = value;
                }
            }

            private LockDateTime _ProcessedVersionsValidSince = new LockDateTime();

            public TemplatePathsInfoList(ShopManager shopMan)
            {
                // Starts the validity time at the last modification of the "CSPSETTING" section,
                // converted to UTC; if the section is missing, the value is left as LockDateTime
                // initialised it.
                GlobalSettSection gs = shopMan.BusinessCore.GetGlobalSettSection("CSPSETTING");

                if (gs != null)
                    _ProcessedVersionsValidSince.DateTime = ((ISObjectBase)gs).LastModification.ToUniversalTime();
            }

        }

        

        private partial class PagesForAnalyzeList : List<PhysFileInfo>
        {
            /// <summary>
            /// Debounce timer: ProcessAnalyze runs once, 100 ms after the most recent Add.
            /// </summary>
            private Timer _timer;
            private int _delay = 100;

            public PagesForAnalyzeList()
            {
                
            }

            public new void Add(PhysFileInfo item)
            {
                base.Add(item);

                // Created on first Add with due time and period of -1, so it stays idle until
                // Change below schedules a single run.
                if (_timer == null)
                    _timer = new Timer(ProcessAnalyze, null, -1, -1);

                // recalc timeout to delay processing while adding new items to collection
                _timer.Change(new TimeSpan(0, 0, 0, 0, _delay), Timeout.InfiniteTimeSpan);
            }
        }

        #endregion

    }

}
