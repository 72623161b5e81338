/*
 * Declares the enums and interop structs passed to the NVIDIA calls in NvidiaGraphicRetriever.
 * Sequential layout with 8-byte packing and fixed-length by-value arrays give each struct a set
 * native shape, so field order must not change. For the structs it fills, the retriever sets
 * Version and allocates each array with the same length as its SizeConst before every call.
 */
using System.Runtime.InteropServices;

namespace Torritix.TechHub.Plugins
{
    #pragma warning disable CS1591 // Missing XML comment for publicly visible type or member "xxx"

    /// <summary>
    /// Flag values whose union All is 1 | 2 | 4 = 7; All is passed as the cooler target when
    /// reading settings.
    /// </summary>
    public enum NvCoolerTarget
    {
        None = 0,
        Gpu = 1,
        Memory = 2,
        PowerSupply = 4,
        All = (Gpu | Memory | PowerSupply),
    }

    public enum NvGpuClockFrequenciesClockType
    {
        CurrentFreq = 0,
        BaseClock = 1,
        BoostClock = 2,
        TypeTotal = 3,
    }

    /// <summary>
    /// Used as slot indices into NvGpuClockFrequencies.FrequencyDomains, with graphics at 0 and
    /// memory at 4.
    /// </summary>
    public enum NvGpuPublicClockId
    {
        ClockUndefined = 0,
        ClockGraphics = 0,
        ClockMemory = 4,
        ClockProcessor = 7,
    }

    /// <summary>
    /// Indices into the eight-slot UtilizationDomains arrays of both pstate structs.
    /// </summary>
    public enum NvGpuUtilizationDomainId
    {
        Graphics = 0,
        FrameBuffer = 1,
        VideoEngine = 2,
        Bus = 3,
    }

    /// <summary>
    /// Return codes of the native calls; callers compare against OK, and the display scan stops on
    /// EndEnumeration.
    /// </summary>
    public enum NvStatus
    {
        OK = 0,
        NoImplementation = -3,
        NvidiaDeviceNotFound = -6,
        EndEnumeration = -7,
    }

    /// <summary>
    /// The retriever takes its temperature from the sensor whose Controller equals GpuInternal.
    /// </summary>
    public enum NvThermalController
    {
        GpuInternal = 1,
    }

    /// <summary>
    /// Passed as the sensor target when reading thermal settings.
    /// </summary>
    public enum NvThermalTarget
    {
        All = 15,
    }

    /// <summary>
    /// Version followed by 288 clock slots; the retriever reads slots 0, 8 and 30.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvClocks
    {
        public uint Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 288)]
        public uint[] Clock;
    }

    /// <summary>
    /// One entry of NvGPUCoolerSettings; only CurrentLevel of the first entry is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvCooler
    {
        public int Type;
        public int Controller;
        public int DefaultMin;
        public int DefaultMax;
        public int CurrentMin;
        public int CurrentMax;
        public int  CurrentLevel;
        public int DefaultPolicy;
        public int CurrentPolicy;
        public int Target;
        public int ControlType;
        public int Active;
    }

    /// <summary>
    /// Five memory values; slots 0 and 1 are read as total and available and divided by 1024.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvDisplayDriverMemoryInfo
    {
        public uint Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public uint[] Values;
    }

    /// <summary>
    /// Both strings are inline buffers of 64 characters, marshaled as ByValTStr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvDisplayDriverVersion
    {
        public uint Version;
        public uint DriverVersion;
        public uint BldChangeListNum;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string BuildBranch;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Adapter;
    }

    /// <summary>
    /// Display handle filled by the display enumeration call and passed by value to the GPU and
    /// memory calls.
    /// </summary>
    public struct NvDisplayHandle
    {
        public nint ptr;
    }

    /// <summary>
    /// Only a domain with Present set is read; any other domain yields 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvDynamicPstatesInfo
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public NvUtilizationDomain[] UtilizationDomains;
    }

    /// <summary>
    /// Tried before NvDynamicPstatesInfo and read the same way, slot by slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvDynamicPstatesInfoEx
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public NvUtilizationDomainEx[] UtilizationDomains;
    }

    /// <summary>
    /// Count tells how many items were filled; only item 0 is read, and only when Count is above
    /// zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvFanCoolersStatus
    {
        public uint Version;
        public uint Count;
        public ulong Reserved1;
        public ulong Reserved2;
        public ulong Reserved3;
        public ulong Reserved4;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        internal NvFanCoolersStatusItem[] Items;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvFanCoolersStatusItem
    {
        public uint Type;               // cooler type
        public uint CurrentRpm;         // cooler speed (RPM)
        public uint CurrentMinLevel;    // MIN level
        public uint CurrentMaxLevel;    // MAX level
        public uint CurrentLevel;       // current level, in percent
        public uint Reserved1;          // currently 0
        public uint Reserved2;          // currently 0
        public uint Reserved3;          // currently 0
        public uint Reserved4;          // currently 0
        public uint Reserved5;          // currently 0
        public uint Reserved6;          // currently 0
        public uint Reserved7;          // currently 0
        public uint Reserved8;          // currently 0
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvGPUCoolerLevels
    {
        public uint Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public NvLevel[] Levels;
    };

    /// <summary>
    /// Cooler[0] is read only when Count is above zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvGPUCoolerSettings
    {
        public uint Version;
        public uint Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public NvCooler[] Cooler;
    }

    /// <summary>
    /// The retriever presets Count to 3 to match the three sensor slots.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvGPUThermalSettings
    {
        public uint Version;
        public uint Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public NvSensor[] Sensor;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvGpuClockFrequencies
    {
        public uint Version;
        public uint ClockType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public NvGpuClockFrequenciesDomain[] FrequencyDomains;
    }

    /// <summary>
    /// A bool field in a marshaled struct defaults to a 4-byte Win32 BOOL; Frequency is cast to
    /// uint when stored.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvGpuClockFrequenciesDomain
    {
        public bool Present;
        public int Frequency;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvLevel
    {
        public int Level; // percentage
        public int Policy;
    }

    /// <summary>
    /// Used as the key of the GPU-to-display map, so two handles match when their ptr values are
    /// equal.
    /// </summary>
    public struct NvPhysicalGpuHandle
    {
        public nint ptr;
    }

    /// <summary>
    /// Controller and Target are int-backed enums, so each marshals as four bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvSensor
    {
        public NvThermalController Controller;
        public uint DefaultMinTemp;
        public uint DefaultMaxTemp;
        public uint CurrentTemp;
        public NvThermalTarget Target;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvUtilizationDomain
    {
        public bool Present;
        public uint Percentage;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NvUtilizationDomainEx
    {
        public bool Present;
        public uint Percentage;
    }
}
