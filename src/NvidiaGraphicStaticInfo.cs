namespace Torritix.TechHub.Datatypes
{
    /// <summary>
    /// What a card is: its name, firmware, driver and frame-buffer size.
    /// </summary>
    public class NvidiaGraphicStaticInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string BiosVersion { get; set; }

        public string DriverVersion { get; set; }

        public uint? FrameBufferMb { get; set; }

        public List<List<string>> Capability { get; set; } = new();
    }
}
