namespace Torritix.TechHub.Datatypes
{
    /// <summary>
    /// One sample of a card's memory, clocks, utilisation, fan and temperature; a value the
    /// driver does not report stays null.
    /// </summary>
    public class NvidiaGraphicDynamicInfo
    {
        public uint? TotalMemoryMb { get; set; }

        public uint? AvailableMemoryMb { get; set; }

        public uint? BaseGpuFrequencyInKhz { get; set; }

        public uint? BaseMemoryFrequencyInKhz { get; set; }

        public uint? CurrentGpuFrequencyInKhz { get; set; }

        public uint? CurrentMemoryFrequencyInKhz { get; set; }

        public uint? GpuUtilization { get; set; }

        public uint? MemUtilization { get; set; }

        public uint? EngineUtilization { get; set; }

        public uint? BusUtilization { get; set; }

        public uint? FanSpeedPercent { get; set; }

        public int? TemperatureCelsius { get; set; }
    }
}
