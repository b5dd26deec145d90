// Stand-in for System.Threading.Tasks.Schedulers.LimitedConcurrencyLevelTaskScheduler of Microsoft's ParallelExtensionsExtras
// samples (not part of .NET Framework 4.8, and no package of it is served here): runs at most n queued tasks at once on the thread pool.
using System.Collections.Generic;
using System.Linq;

namespace System.Threading.Tasks.Schedulers
{
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        [ThreadStatic]
        private static bool _isWorkerThread;

        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        private readonly int _maxDegreeOfParallelism;
        private int _runningWorkers;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
        {
            if (maxDegreeOfParallelism < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
            }

            _maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public override int MaximumConcurrencyLevel
        {
            get { return _maxDegreeOfParallelism; }
        }

        protected override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                if (_runningWorkers < _maxDegreeOfParallelism)
                {
                    _runningWorkers++;
                    ThreadPool.UnsafeQueueUserWorkItem(_ => RunTasks(), null);
                }
            }
        }

        private void RunTasks()
        {
            _isWorkerThread = true;
            try
            {
                while (true)
                {
                    Task task;
                    lock (_tasks)
                    {
                        if (_tasks.Count == 0)
                        {
                            _runningWorkers--;
                            return;
                        }

                        task = _tasks.First.Value;
                        _tasks.RemoveFirst();
                    }

                    TryExecuteTask(task);
                }
            }
            finally
            {
                _isWorkerThread = false;
            }
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (!_isWorkerThread)
            {
                return false;
            }

            if (taskWasPreviouslyQueued && !TryDequeue(task))
            {
                return false;
            }

            return TryExecuteTask(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (_tasks)
            {
                return _tasks.Remove(task);
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            // This stub waits for the lock on the queue and then returns a snapshot, unlike the
            // ParallelExtensionsExtras scheduler, which only tries to take the lock and throws
            // NotSupportedException when another thread holds it.
            lock (_tasks)
            {
                return _tasks.ToArray();
            }
        }
    }
}
