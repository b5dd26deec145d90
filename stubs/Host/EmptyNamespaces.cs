// Stand-in for namespaces of the Atlas host and the maker's other libraries that the sources import and take nothing from.
// A namespace with no type is not written into the assembly, so each holds one internal marker class to exist for the sources.
namespace CALBEREL.Atlas.License.Backends.Data.Dac
{
    internal static class NamespaceMarker
    {
    }
}

namespace CALBEREL.Atlas.License.Managers.Remoting
{
    internal static class NamespaceMarker
    {
    }
}

namespace CALBEREL.Atlas.License.Shared.Remoting
{
    internal static class NamespaceMarker
    {
    }
}

namespace CALBEREL.Atlas.License.MockedProxies
{
    internal static class NamespaceMarker
    {
    }
}

namespace CALBEREL.Atlas.License.I18N
{
    internal static class NamespaceMarker
    {
    }
}

namespace CALBEREL.Atlas.Contacts
{
    internal static class NamespaceMarker
    {
    }
}

namespace CALBEREL.Atlas.ToolKit.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
