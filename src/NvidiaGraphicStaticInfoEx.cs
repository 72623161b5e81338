/*
 * Holds one GPU's static description together with an instance id and a UTC collection time.
 */
using Torritix.TechHub.Datatypes;

namespace Torritix.TechHub.Plugins
{
    public class NvidiaGraphicStaticInfoEx
    {
        public string InstanceId { get; init; }

        public DateTimeOffset CollectionTime { get; init; }

        public NvidiaGraphicStaticInfo StaticInfo { get; init; }
    }
}
