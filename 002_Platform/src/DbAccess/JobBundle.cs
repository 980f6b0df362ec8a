/*
 * Groups export tasks under string keys and calls one completion callback once they have all
 * finished. Callers reserve keys with AddKey, attach a task to each with AddTask, and finally call
 * SetNoMoreJobsToAdd. RunIfReady acts only when that flag is set and every key holds a task. The
 * callback runs on the scheduler captured at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Risk.Platform.DbAccess.Export;

namespace Risk.Platform.DbAccess
{
    public class JobBundle
    {
        public Action<ExportCompleteOutput> CompletionNotification { get; set; }
        public ExportCompleteOutput OutputInfo { get; set; }

        private readonly ConcurrentDictionary<string, Task> _jobs = new ConcurrentDictionary<string, Task>();
        private bool _noMoreJobsToBeAdded;

        private readonly TaskScheduler _ui;

        public JobBundle()
        {
            // Captures the scheduler of the current synchronization context; with no context
            // present this throws InvalidOperationException, so the bundle must be built on a
            // thread that has one.
            _ui = TaskScheduler.FromCurrentSynchronizationContext();
        }
                
        public bool AddKey(string key)
        {
            // Reserves the key with a null task and returns false if the key is already present.
            return _jobs.TryAdd(key, null);
        }

        public bool AddTask(string key, Task taskToAdd)
        {
            // Succeeds only when the key was reserved and still holds null, so a task can't be
            // attached twice or to an unknown key.
            return _jobs.TryUpdate(key, taskToAdd, null);
        }

        public bool IsReadyToRun()
        {
            if (!_noMoreJobsToBeAdded) return false;
            return _jobs.Values.All(v => v != null);
        }

        public Task[] GetTaskArray()
        {
            return _jobs.Values.ToArray();
        }

        public void SetNoMoreJobsToAdd()
        {
            _noMoreJobsToBeAdded = true;
            RunIfReady();
        }

        public void RunIfReady()
        {
            if (!IsReadyToRun()) return;

            if (CompletionNotification == null || OutputInfo == null)
            {
                throw new ArgumentNullException("CompletionNotification", "Completion method has not been set");
            }

            //if nothing has been added
            if (_jobs.Count == 0)
            {
                OutputInfo.Status = EnumExportStatus.ExportListEmpty;
                OutputInfo.ErrorInfo = "The selected node has no results or there is no node selected in the tree-view";
                Task.Factory.StartNew(
                    () => { CompletionNotification.Invoke(OutputInfo); },
                    CancellationToken.None,
                    TaskCreationOptions.None,
                    _ui);
                return;
            }

            OutputInfo.Status = EnumExportStatus.Success;
            //call completion notification callback when all tasks have been completed
            Task.Factory.ContinueWhenAll(GetTaskArray(),
                                         a => { CompletionNotification.Invoke(OutputInfo); }
                                         , CancellationToken.None,
                                         TaskContinuationOptions.None,
                                         _ui);

        }
    }
}
