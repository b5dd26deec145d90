/*
 * Base for proxies that resolve a manager object through ATLoaderServices by module id and object
 * name and run work against it. ExecuteAsync queues data for the subclass's ExecuteProc on a
 * private scheduler, and TryExecuteManagerAction looks the manager up afresh and reports lookup or
 * action failures as an exception instead of throwing.
 */
using CALBEREL.Atlas.Loader;
using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;

namespace CALBEREL.Atlas.License.ManagerProxies
{
    internal abstract class ProxyBase<TManager>
        where TManager : class
    {
        private readonly string _moduleId;
        private readonly string _objectName;
        private readonly TaskFactory _taskFactory;

        protected ProxyBase(string moduleId, string objectName)
        {
            _moduleId = moduleId;
            _objectName = objectName;

            // Concurrency level 1: tasks queued by one proxy instance run one at a time, never in
            // parallel.
            LimitedConcurrencyLevelTaskScheduler scheduler = new LimitedConcurrencyLevelTaskScheduler(1);
            _taskFactory = new TaskFactory(scheduler);
        }

        protected bool IsModuleNotStarted()
        {
            return ATLoaderServices.GetModuleState(_moduleId) != ATModuleState.Started;
        }

        protected void ExecuteAsync(object dataToBeUsedInAction)
        {
            // Fire and forget; HideScheduler makes code inside ExecuteProc see the default
            // scheduler, so tasks it starts do not queue behind this one.
            _taskFactory.StartNew(ExecuteProc, dataToBeUsedInAction, TaskCreationOptions.HideScheduler | TaskCreationOptions.DenyChildAttach);
        }

        protected abstract void ExecuteProc(object data);

        /// <summary>
        /// Returns false with occurredException set when the lookup throws, yields null or an
        /// object that is not a TManager, or the action throws; returns true with null otherwise.
        /// </summary>
        protected bool TryExecuteManagerAction(Action<TManager> executeAction, out Exception occurredException)
        {
            occurredException = null;
            TManager manager = null;
            try
            {
                manager = GetManager();
            }
            catch (Exception e)
            {
                occurredException = e;
                return false;
            }

            if (manager == null)
            {
                occurredException = new InvalidOperationException(string.Format("ATLoaderServices.GetObject(..) for {0} returned null", _objectName));
                return false;
            }

            try
            {
                executeAction(manager);

                return true;
            }
            catch (Exception e)
            {
                occurredException = e;
            }

            return false;
        }

        protected virtual TManager GetManager()
        {
            return ATLoaderServices.GetObject(_moduleId, _objectName) as TManager;
        }
    }
}
