// Stand-in for the Atlas host server's container manager (CALBEREL.Atlas.Container): objects (branches) by id, filled by the host.
using System.Collections.Concurrent;

namespace CALBEREL.Atlas.Container
{
    public interface IATContainerManager
    {
        object ContainerGet(ATGuid id);
    }

    public class ATContainerManager : IATContainerManager
    {
        public ConcurrentDictionary<ATGuid, object> Containers { get; } = new ConcurrentDictionary<ATGuid, object>();

        public object ContainerGet(ATGuid id)
        {
            object container;
            return id != null && Containers.TryGetValue(id, out container) ? container : null;
        }
    }
}
