// Stand-in for host SDK namespaces that the plug-in imports but takes nothing from.
namespace Torritix.TechHub.API.Common
{
}

namespace Torritix.TechHub.API.Common.Identifiers
{
}
