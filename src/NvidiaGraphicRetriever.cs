/*
 * Reads live and fixed data for each NVIDIA GPU through the NvidiaGraphicApi function pointers and
 * wraps each GPU's result with an instance id and a UTC collection time. Both public methods take
 * the same lock and call EnumerateHandles to get the physical GPU handles and a map from GPU to
 * display handle. They then query each GPU in enumeration order, leaving a value at its default
 * whenever its function pointer is null or its call does not return OK. A per-index name cache is
 * filled by either method and read by both. The instance id comes from a WMI lookup of the GPU's
 * PnP device id by that name, falling back to "GPU" plus the index.
 */
using Torritix.TechHub.API.Common;
using Torritix.TechHub.API.Common.Identifiers;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using System.Text;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// The implementation below returns null, not an empty list, when enumeration fails or no GPU
    /// is tied to any display.
    /// </summary>
    public interface INvidiaGraphicRetriever
    {
        List<NvidiaGraphicDynamicInfoEx> GetGraphicDynamicInfo();

        List<NvidiaGraphicStaticInfoEx> GetGraphicStaticInfo();
    }

    public class NvidiaGraphicRetriever : DebugExProperty, INvidiaGraphicRetriever
    {
        private readonly IDtpLog _log;
        private readonly NvidiaGraphicApi _nvapi;
        /// <summary>
        /// Taken by both public methods, so NvAPI calls and the shared name cache are never used
        /// from two threads at once.
        /// </summary>
        private readonly object _nvapiLock;
        /// <summary>
        /// Maps the enumeration index, not the GPU handle, to the last name read. Entries persist
        /// across calls, so a full name read once is kept when a later NvAPI_GPU_GetFullName call
        /// fails.
        /// </summary>
        private readonly Dictionary<int, string> _cachedGpuName = new();

        public NvidiaGraphicRetriever(IDtpLog log) : base(log)
        {
            _log = log;
            _nvapi = new NvidiaGraphicApi();
            _nvapiLock = new();
        }

        /// <summary>
        /// Returns the GPU-to-display map, the GPU handle array and the GPU count. On any early
        /// failure it returns default, that is (null, null, 0), which both callers detect through
        /// the null map. GPUs that no display reports are left out of the map but are still
        /// counted.
        /// </summary>
        private (IDictionary<NvPhysicalGpuHandle, NvDisplayHandle>, NvPhysicalGpuHandle[], int) EnumerateHandles()
        {
            if (!_nvapi.IsAvailable)
            {
                _log.Debug($"{nameof(EnumerateHandles)} - NvApi is not available, reason: {_nvapi.FailureReason}");
                return default;
            }

            if (_nvapi.NvAPI_EnumNvidiaDisplayHandle == null || _nvapi.NvAPI_GetPhysicalGPUsFromDisplay == null || _nvapi.NvAPI_EnumPhysicalGPUs == null)
            {
                _log.Debug($"{nameof(EnumerateHandles)} - NvAPI_EnumNvidiaDisplayHandle, NvAPI_GetPhysicalGPUsFromDisplay or NvAPI_EnumPhysicalGPUs is not available");
                return default;
            }

            // The native call fills up to 64 handles and reports in physicalGpuCount how many are
            // valid; callers read only that many entries.
            NvPhysicalGpuHandle[] physicalGPUHandles = new NvPhysicalGpuHandle[64];
            var status = _nvapi.NvAPI_EnumPhysicalGPUs(physicalGPUHandles, out var physicalGpuCount);
            if (status != NvStatus.OK)
            {
                _log.Debug($"{nameof(EnumerateHandles)} - Status of NvAPI_EnumPhysicalGPUs: {status}");
                return default;
            }

            IDictionary<NvPhysicalGpuHandle, NvDisplayHandle> displayHandles = new Dictionary<NvPhysicalGpuHandle, NvDisplayHandle>();
            // Display indices are probed from 0 until EndEnumeration, capped at 128; any other
            // non-OK status still goes on to the GPU lookup for that index.
            for (int i = 0; i < 128; i++)
            {
                var nvDisplayHandle = new NvDisplayHandle();
                status = _nvapi.NvAPI_EnumNvidiaDisplayHandle(i, ref nvDisplayHandle);
                if (status == NvStatus.EndEnumeration)
                {
                    _log.Debug($"{nameof(EnumerateHandles)} - End enumeration with index: {i}");
                    break;
                }

                NvPhysicalGpuHandle[] displayGpuHandles = new NvPhysicalGpuHandle[64];
                status = _nvapi.NvAPI_GetPhysicalGPUsFromDisplay(nvDisplayHandle, displayGpuHandles, out var displayGpuCount);
                if (status != NvStatus.OK)
                {
                    _log.Debug($"{nameof(EnumerateHandles)} - NvAPI_GetPhysicalGPUsFromDisplay return status \"{status}\" with index: {i}");
                    // A display whose GPU lookup fails is skipped without stopping the scan of
                    // later indices.
                    continue;
                }

                for (int j = 0; j < displayGpuCount; j++)
                {
                    // Keeps the first display found for a GPU, so a GPU reported by displays 0 and
                    // 2 maps to display 0.
                    if (!displayHandles.ContainsKey(displayGpuHandles[j]))
                    {
                        displayHandles.Add(displayGpuHandles[j], nvDisplayHandle);
                    }
                }
            }

            _log.Debug($"{nameof(EnumerateHandles)} - total result of displayHandles: {displayHandles.Count}, physicalGpuCount: {physicalGpuCount}");

            return (displayHandles, physicalGPUHandles, physicalGpuCount);
        }

        /// <summary>
        /// Get NVIDIA GPU dynamic information.
        /// </summary>
        /// <returns>Dynamic informations of NVIDIA GPU.</returns>
        public List<NvidiaGraphicDynamicInfoEx> GetGraphicDynamicInfo()
        {
            // Fallback fan reader. It returns the first cooler's CurrentLevel, cast to uint, or
            // returns null after logging a warning when the pointer is missing, the call fails or
            // no cooler is reported.
            uint? GetCoolerInfoFromGetCoolerSettings(NvPhysicalGpuHandle handle)
            {
                // Version must be set before the call, and the 20-slot array matches the struct's
                // fixed marshaled length.
                var coolerSetting = new NvGPUCoolerSettings
                {
                    Version = _nvapi.GpuCoolerSettingsVer,
                    Cooler = new NvCooler[20]
                };
                if (_nvapi.NvAPI_GPU_GetCoolerSettings != null && _nvapi.NvAPI_GPU_GetCoolerSettings(handle, (uint)NvCoolerTarget.All, ref coolerSetting) == NvStatus.OK)
                {
                    if (coolerSetting.Count > 0)
                    {
                        return (uint)coolerSetting.Cooler[0].CurrentLevel;
                    }
                }

                _log.Warning($"Not able to get fan speed percent by NvAPI_GPU_GetCoolerSettings");

                return null;
            }

            // Preferred fan reader. It returns the first item's CurrentLevel, or returns null with
            // a warning on the same three failures.
            uint? GetCoolerInfoFromClientFanCoolersGetStatus(NvPhysicalGpuHandle handle)
            {
                var fanCoolersStatus = new NvFanCoolersStatus
                {
                    Version = _nvapi.GpuFanCoolersStatusVer,
                    Items = new NvFanCoolersStatusItem[32],
                };
                if (_nvapi.NvAPI_GPU_ClientFanCoolersGetStatus != null && _nvapi.NvAPI_GPU_ClientFanCoolersGetStatus(handle, ref fanCoolersStatus) == NvStatus.OK)
                {
                    if (fanCoolersStatus.Count > 0)
                    {
                        return fanCoolersStatus.Items[0].CurrentLevel;
                    }
                }

                _log.Warning("Not able to get fan speed percent by NvAPI_GPU_ClientFanCoolersGetStatus");

                return null;
            }

            // Everything below runs under the lock shared with GetGraphicStaticInfo.
            lock (_nvapiLock)
            {
                var (displayHandles, physicalGPUHandles, physicalGpuCount) = EnumerateHandles();
                // A null map means enumeration failed. An empty map means no GPU is attached to
                // any display, and this also returns null even when physicalGpuCount is positive.
                if (displayHandles == null || !displayHandles.Any() || physicalGpuCount <= 0)
                {
                    _log.Trace($"{nameof(GetGraphicDynamicInfo)} - No display/gpu handler found, count of gpu: {physicalGpuCount}");
                    return null;
                }

                var result = new List<NvidiaGraphicDynamicInfoEx>();
                // Each valid handle gets one result entry, and every field whose query fails keeps
                // its default.
                for (int i = 0; i < physicalGpuCount; i++)
                {
                    var value = new NvidiaGraphicDynamicInfo();

                    // Memory info is queried through a display handle, so a GPU without a display
                    // gets no memory values.
                    if (displayHandles.TryGetValue(physicalGPUHandles[i], out var displayHandle))
                    {
                        var nvDisplayDriverMemoryInfo = new NvDisplayDriverMemoryInfo
                        {
                            Version = _nvapi.DisplayDriverMemoryInfoVer,
                            Values = new uint[5]
                        };

                        if (_nvapi.NvAPI_GetDisplayDriverMemoryInfo != null && _nvapi.NvAPI_GetDisplayDriverMemoryInfo(displayHandle, ref nvDisplayDriverMemoryInfo) == NvStatus.OK)
                        {
                            // Slots 0 and 1 are divided by 1024 to fill the Mb fields; for
                            // example, 8388608 becomes 8192.
                            value.TotalMemoryMb = nvDisplayDriverMemoryInfo.Values[0] / 1024;
                            value.AvailableMemoryMb = nvDisplayDriverMemoryInfo.Values[1] / 1024;
                        }
                    }

                    // Requests base clocks. The returned domains array is indexed by
                    // NvGpuPublicClockId, using slot 0 for graphics and slot 4 for memory.
                    var gpuClockFrequencies = new NvGpuClockFrequencies
                    {
                        Version = _nvapi.GpuClockFrequenciesVer,
                        ClockType = (uint)NvGpuClockFrequenciesClockType.BaseClock,
                        FrequencyDomains = new NvGpuClockFrequenciesDomain[32]
                    };
                    if (_nvapi.NvAPI_Gpu_GetAllClockFrequencies != null && _nvapi.NvAPI_Gpu_GetAllClockFrequencies(physicalGPUHandles[i], ref gpuClockFrequencies) == NvStatus.OK)
                    {
                        value.BaseGpuFrequencyInKhz = (uint)gpuClockFrequencies.FrequencyDomains[(int)NvGpuPublicClockId.ClockGraphics].Frequency;
                        value.BaseMemoryFrequencyInKhz = (uint)gpuClockFrequencies.FrequencyDomains[(int)NvGpuPublicClockId.ClockMemory].Frequency;
                    }

                    var nvClocks = new NvClocks
                    {
                        Version = _nvapi.GpuClocksVer,
                        Clock = new uint[288],
                    };
                    // Worked case: slot 30 = 3,600,000 gives 1,800,000 kHz, while slot 30 = 0 uses
                    // slot 0 unchanged. Slot 8 is stored as the memory clock as read.
                    if (_nvapi.NvAPI_GPU_GetAllClocks != null && _nvapi.NvAPI_GPU_GetAllClocks(physicalGPUHandles[i], ref nvClocks) == NvStatus.OK)
                    {
                        // A nonzero slot 30 holds the boosted graphics clock at twice its kHz and
                        // takes the place of slot 0.
                        value.CurrentGpuFrequencyInKhz = nvClocks.Clock[30] != 0 ? nvClocks.Clock[30] / 2 : nvClocks.Clock[0];
                        value.CurrentMemoryFrequencyInKhz = nvClocks.Clock[8];
                    }

                    var nvDynamicPstatesInfoEx = new NvDynamicPstatesInfoEx
                    {
                        Version = _nvapi.GpuDynamicPstatesInfoExVer,
                        UtilizationDomains = new NvUtilizationDomainEx[8]
                    };

                    // First try with EX version of NvAPI_GPU_GetDynamicPstatesInfoEx
                    if (_nvapi.NvAPI_GPU_GetDynamicPstatesInfoEx != null && _nvapi.NvAPI_GPU_GetDynamicPstatesInfoEx(physicalGPUHandles[i], ref nvDynamicPstatesInfoEx) == NvStatus.OK)
                    {
                        // Each utilization comes from its domain slot only when Present is set,
                        // otherwise 0; for example, a GPU with no video engine domain reports
                        // EngineUtilization 0.
                        value.GpuUtilization = nvDynamicPstatesInfoEx.UtilizationDomains[(int)NvGpuUtilizationDomainId.Graphics].Present ? nvDynamicPstatesInfoEx.UtilizationDomains[(int)NvGpuUtilizationDomainId.Graphics].Percentage : 0;
                        value.MemUtilization = nvDynamicPstatesInfoEx.UtilizationDomains[(int)NvGpuUtilizationDomainId.FrameBuffer].Present ? nvDynamicPstatesInfoEx.UtilizationDomains[(int)NvGpuUtilizationDomainId.FrameBuffer].Percentage : 0;
                        value.EngineUtilization = nvDynamicPstatesInfoEx.UtilizationDomains[(int)NvGpuUtilizationDomainId.VideoEngine].Present ? nvDynamicPstatesInfoEx.UtilizationDomains[(int)NvGpuUtilizationDomainId.VideoEngine].Percentage : 0;
                        value.BusUtilization = nvDynamicPstatesInfoEx.UtilizationDomains[(int)NvGpuUtilizationDomainId.Bus].Present ? nvDynamicPstatesInfoEx.UtilizationDomains[(int)NvGpuUtilizationDomainId.Bus].Percentage : 0;
                    }
                    else if (_nvapi.NvAPI_GPU_GetDynamicPstatesInfo != null)
                    {
                        _log.Debug($"{nameof(GetGraphicDynamicInfo)} - Try NvAPI_GPU_GetDynamicPstatesInfo if not successfully with EX version.");

                        // Fallback to use NvAPI_GPU_GetDynamicPstatesInfo if NvAPI_GPU_GetDynamicPstatesInfoEx is not successful
                        var nvDynamicPstatesInfo = new NvDynamicPstatesInfo()
                        {
                            Version = _nvapi.GpuDynamicPstatesInfoVer,
                            UtilizationDomains = new NvUtilizationDomain[8]
                        };
                        if (_nvapi.NvAPI_GPU_GetDynamicPstatesInfo(physicalGPUHandles[i], ref nvDynamicPstatesInfo) == NvStatus.OK)
                        {
                            value.GpuUtilization = nvDynamicPstatesInfo.UtilizationDomains[(int)NvGpuUtilizationDomainId.Graphics].Present ? nvDynamicPstatesInfo.UtilizationDomains[(int)NvGpuUtilizationDomainId.Graphics].Percentage : 0;
                            value.MemUtilization = nvDynamicPstatesInfo.UtilizationDomains[(int)NvGpuUtilizationDomainId.FrameBuffer].Present ? nvDynamicPstatesInfo.UtilizationDomains[(int)NvGpuUtilizationDomainId.FrameBuffer].Percentage : 0;
                            value.EngineUtilization = nvDynamicPstatesInfo.UtilizationDomains[(int)NvGpuUtilizationDomainId.VideoEngine].Present ? nvDynamicPstatesInfo.UtilizationDomains[(int)NvGpuUtilizationDomainId.VideoEngine].Percentage : 0;
                            value.BusUtilization = nvDynamicPstatesInfo.UtilizationDomains[(int)NvGpuUtilizationDomainId.Bus].Present ? nvDynamicPstatesInfo.UtilizationDomains[(int)NvGpuUtilizationDomainId.Bus].Percentage : 0;
                        }
                    }

                    // The status call is tried first, and the settings call runs only when it
                    // yields null. A failed first attempt still logs its warning even if the
                    // second succeeds, and FanSpeedPercent stays null when both fail.
                    value.FanSpeedPercent = GetCoolerInfoFromClientFanCoolersGetStatus(physicalGPUHandles[i]) ?? GetCoolerInfoFromGetCoolerSettings(physicalGPUHandles[i]);

                    // Count is preset to 3 to match the fixed three-slot sensor array.
                    var thermalSetting = new NvGPUThermalSettings
                    {
                        Version = _nvapi.GpuThermalSettingsVer,
                        Count = 3,
                        Sensor = new NvSensor[3],
                    };
                    if (_nvapi.NvAPI_GPU_GetThermalSettings != null && _nvapi.NvAPI_GPU_GetThermalSettings(physicalGPUHandles[i], (uint)NvThermalTarget.All, ref thermalSetting) == NvStatus.OK && thermalSetting.Count > 0)
                    {
                        // Logs each sensor it visits and stops at the first GPU-internal
                        // controller; without one, TemperatureCelsius keeps its default.
                        foreach (var t in thermalSetting.Sensor)
                        {
                            _log.Debug($"{nameof(GetGraphicDynamicInfo)} - Thermal controller: {t.Controller}, temperature: {t.CurrentTemp}");

                            if (t.Controller == NvThermalController.GpuInternal)
                            {
                                value.TemperatureCelsius = (int)t.CurrentTemp;
                                break;
                            }
                        }
                    }

                    // Seeds the cache with "GPU" plus the index the first time an index is seen,
                    // then overwrites the entry whenever the full name can be read.
                    _cachedGpuName.TryAdd(i, $"GPU{i}");
                    if (_nvapi.NvAPI_GPU_GetFullName(physicalGPUHandles[i], out var fullName) == NvStatus.OK)
                    {
                        _cachedGpuName[i] = fullName;
                    }

                    // The id is "DiscreteGraphics_" plus the PnP device id found for the cached
                    // name, or "DiscreteGraphics_GPU1" for index 1 when no match is found.
                    var instanceData = new NvidiaGraphicDynamicInfoEx()
                    {
                        InstanceId = $"DiscreteGraphics_{GetNvidiaPnPDeviceIdOrDefault(_cachedGpuName[i], $"GPU{i}")}",
                        CollectionTime = DateTimeOffset.UtcNow,
                        DynamicInfo = value,
                    };

                    result.Add(instanceData);
                }

                return result;
            }
        }

        /// <summary>
        /// Get NVIDIA GPU static information.
        /// </summary>
        /// <returns>Static informations of NVIDIA GPU.</returns>
        public List<NvidiaGraphicStaticInfoEx> GetGraphicStaticInfo()
        {
            lock (_nvapiLock)
            {
                var (displayHandles, physicalGPUHandles, physicalGpuCount) = EnumerateHandles();
                // Same rule as the dynamic method: a null map, an empty map or a count of zero
                // returns null.
                if (displayHandles == null || !displayHandles.Any() || physicalGpuCount <= 0)
                {
                    _log.Trace($"{nameof(GetGraphicStaticInfo)} - No display/gpu handler found, count of gpu: {physicalGpuCount}");
                    return null;
                }

                var result = new List<NvidiaGraphicStaticInfoEx>();
                for (int i = 0; i < physicalGpuCount; i++)
                {
                    _cachedGpuName.TryAdd(i, $"GPU{i}");
                    if (_nvapi.NvAPI_GPU_GetFullName(physicalGPUHandles[i], out var fullName) == NvStatus.OK)
                    {
                        _cachedGpuName[i] = fullName;
                    }

                    // Description is a fixed label, and BiosVersion is null when the VBIOS string
                    // call fails.
                    var item = new NvidiaGraphicStaticInfo()
                    {
                        Name = _cachedGpuName[i],
                        Description = "Video Adapter",
                        BiosVersion = _nvapi.NvAPI_GPU_GetVbiosVersionString(physicalGPUHandles[i], out var biosVersion) == NvStatus.OK ? biosVersion : null
                    };

                    uint nvidiaDriverVersion = 0;
                    var nvidiaDriverBranchInfo = new StringBuilder(64);
                    // The driver version arrives as one integer and is split into the major part
                    // and a two-digit minor; for example, 53198 becomes "531.98" and 52605 becomes
                    // "526.05".
                    if (_nvapi.NvAPI_SYS_GetDriverAndBranchVersion != null && _nvapi.NvAPI_SYS_GetDriverAndBranchVersion(ref nvidiaDriverVersion, nvidiaDriverBranchInfo) == NvStatus.OK)
                    {
                        item.DriverVersion = $"{nvidiaDriverVersion / 100}.{(nvidiaDriverVersion % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture)}";
                    }

                    var nvDisplayDriverMemoryInfo = new NvDisplayDriverMemoryInfo
                    {
                        Version = _nvapi.DisplayDriverMemoryInfoVer,
                        Values = new uint[5]
                    };
                    // FrameBufferMb needs a display handle for the GPU, so a GPU without a display
                    // leaves it at its default; slot 0 is divided by 1024 as in the dynamic
                    // method.
                    if (_nvapi.NvAPI_GetDisplayDriverMemoryInfo != null && displayHandles.TryGetValue(physicalGPUHandles[i], out var displayHandle) && _nvapi.NvAPI_GetDisplayDriverMemoryInfo(displayHandle, ref nvDisplayDriverMemoryInfo) == NvStatus.OK)
                    {
                        item.FrameBufferMb = nvDisplayDriverMemoryInfo.Values[0] / 1024;
                    }

                    item.Capability.Add(new List<string> { "GPU" });

                    // Here the id lookup uses the name just placed on the item, which is the same
                    // value as the cache entry.
                    result.Add(new NvidiaGraphicStaticInfoEx()
                    {
                        InstanceId = $"DiscreteGraphics_{GetNvidiaPnPDeviceIdOrDefault(item.Name, $"GPU{i}")}",
                        CollectionTime = DateTimeOffset.UtcNow,
                        StaticInfo = item,
                    });
                }

                return result;
            }
        }

        /// <summary>
        /// Looks up the PNPDeviceID of the first WMI Win32_PnPEntity in a fixed device class whose
        /// manufacturer contains NVIDIA and whose name contains productName. It returns
        /// defaultDeviceId for a null or empty name, a null result, no match or any exception.
        /// </summary>
        private string GetNvidiaPnPDeviceIdOrDefault(string productName, string defaultDeviceId)
        {
            if (string.IsNullOrEmpty(productName))
            {
                return defaultDeviceId;
            }

            var classGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";
            // Backslashes are doubled and single quotes escaped so the name fits inside the quoted
            // WQL literal; for example, O'Name becomes O\'Name.
            var escapedProductName = productName.Replace("\\", "\\\\").Replace("'", "\\'");
            var managementQuery = $"Win32_PnPEntity WHERE ClassGuid = '{classGuid}' AND Manufacturer Like '%%NVIDIA%%' AND Name Like '%%{escapedProductName}%%'";

            try
            {
                // The result collection is disposed when the method returns, after the first
                // entry's value has been read.
                using var devices = new SmarterWmiHelper2(
                    managementQuery).Get();

                return devices?.ToList().FirstOrDefault()?.GetValueOrDefault<string>("PNPDeviceID") ?? defaultDeviceId;
            }
            catch (Exception e)
            {
                _log.Error(e, $"An exception occurred while accessing PNPDeviceID, return defaultDeviceId instead.");
                return defaultDeviceId;
            }
        }
    }
}
