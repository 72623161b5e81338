// Stand-in for the host SDK's base class of plug-in parts; it only takes the host's logger.
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Sdk.Common
{
    public class DebugExProperty
    {
        public DebugExProperty(IDtpLog log)
        {
        }
    }
}
