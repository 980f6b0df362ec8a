/*
 * Starts tasks and, for each one still running, keeps a description and an optional cancellation
 * source keyed by task Id. A continuation removes the entry when the task ends, so
 * TaskDescriptions and TaskCount reflect only unfinished tasks. TerminateAllPossibleTasks cancels
 * those started with a source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Risk.Platform.DbAccess
{
    internal class TrackableTasks
    {
        private readonly ConcurrentDictionary<int, TaskInfo> _trackableTasks = new ConcurrentDictionary<int, TaskInfo>();

        /// <summary>
        /// With a null ct the task runs without a token and is recorded as not cancellable. The
        /// continuation is attached after the entry is added, so the removal can't run before the
        /// add, even if the task finishes at once.
        /// </summary>
        public Task<T> StartNew<T>(Func<T> func, CancellationTokenSource ct,string description)
        {
            Task<T> t = ct==null?Task.Factory.StartNew(func):Task.Factory.StartNew(func, ct.Token);
            var taskInfo = new TaskInfo
                {
                    Description = description, 
                    CanCancel = ct!=null, 
                    CancelToken = ct
                };
            _trackableTasks.TryAdd(t.Id, taskInfo);
            t.ContinueWith(x =>
                               {
                                   TaskInfo z;
                                   _trackableTasks.TryRemove(t.Id, out z);
                               });
            return t;
        }

        public Task StartNew(Action func, CancellationTokenSource ct, string description)
        {
            Task t = ct == null ? Task.Factory.StartNew(func) : Task.Factory.StartNew(func, ct.Token);
            var taskInfo = new TaskInfo
            {
                Description = description,
                CanCancel = ct != null,
                CancelToken = ct
            };
            _trackableTasks.TryAdd(t.Id, taskInfo);
            t.ContinueWith(x =>
            {
                TaskInfo z;
                _trackableTasks.TryRemove(t.Id, out z);
            });
            return t;
        }

        public IEnumerable<string> TaskDescriptions
        {
            // Copies the descriptions into a list, giving a snapshot that later adds or removals
            // don't change.
            get { return _trackableTasks.Select(v=>v.Value.Description).ToList();}
        }

        public int TaskCount
        {
            get { return _trackableTasks.Skip(0).Count(); }
        }

        public void TerminateAllPossibleTasks()
        {
            foreach (var tracked in _trackableTasks.Values.Where(task => task.CanCancel))
            {
                // Cancelling only signals the token; a task that has already started stops only if
                // its own code observes it.
                tracked.CancelToken.Cancel();
            }
        }
    }

    public class TaskInfo
    {
        public bool CanCancel { get; set; }
        public CancellationTokenSource CancelToken { get; set; }
        public string Description { get; set; }
    }

}
