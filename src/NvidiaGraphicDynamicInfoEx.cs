/*
 * Holds one GPU's dynamic readings together with an instance id and a UTC collection time.
 */
using Torritix.TechHub.Datatypes;

namespace Torritix.TechHub.Plugins
{
    public class NvidiaGraphicDynamicInfoEx
    {
        public string InstanceId { get; init; }

        public DateTimeOffset CollectionTime { get; init; }

        public NvidiaGraphicDynamicInfo DynamicInfo { get; init; }
    }
}
