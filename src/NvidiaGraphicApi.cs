/*
 * Binds NvAPI at run time: the constructor loads the driver library, resolves its one export
 * nvapi_QueryInterface, and asks it for each function by numeric id, wrapping each returned
 * pointer in a matching delegate. Initialisation runs before any other function is fetched. Any
 * step that fails stops construction, records FailureReason and leaves IsAvailable false with
 * every function property null. Callers check IsAvailable first, then null-check each function
 * property, since the driver may lack any one of them. The two text functions stay private behind
 * wrappers that own the text buffer, and the Ver properties supply version words built from struct
 * size and revision.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Torritix.TechHub.Plugins
{
    #pragma warning disable CS1591 // Missing XML comment for publicly visible type or member "xxx"

    /// <summary>
    /// Loads the NVIDIA driver library, initialises NvAPI and hands out the functions the
    /// retriever calls; a function the driver does not hand out stays null.
    /// </summary>
    public class NvidiaGraphicApi
    {
        /// <summary>
        /// Signature of the single exported entry point: it takes a function id and returns that
        /// function's address, or zero when the driver has none.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint QueryInterfaceDelegate(uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvStatus InitializeDelegate();

        /// <summary>
        /// Shared by both text getters: the driver writes into the StringBuilder, and the
        /// marshaller copies that text back after the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvStatus GetGpuStringDelegate(NvPhysicalGpuHandle handle, StringBuilder value);

        /// <summary>
        /// [Out] makes the marshaller copy the array back after the call, so the caller's array
        /// receives the handles the driver fills in, and count says how many entries are valid.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus EnumPhysicalGPUsDelegate([Out] NvPhysicalGpuHandle[] handles, out int count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus EnumNvidiaDisplayHandleDelegate(int index, ref NvDisplayHandle handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus GetPhysicalGPUsFromDisplayDelegate(NvDisplayHandle display, [Out] NvPhysicalGpuHandle[] handles, out int count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus GetDriverAndBranchVersionDelegate(ref uint version, StringBuilder branch);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus GetDisplayDriverMemoryInfoDelegate(NvDisplayHandle display, ref NvDisplayDriverMemoryInfo info);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus GetAllClockFrequenciesDelegate(NvPhysicalGpuHandle handle, ref NvGpuClockFrequencies frequencies);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus GetAllClocksDelegate(NvPhysicalGpuHandle handle, ref NvClocks clocks);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus GetDynamicPstatesInfoExDelegate(NvPhysicalGpuHandle handle, ref NvDynamicPstatesInfoEx info);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus GetDynamicPstatesInfoDelegate(NvPhysicalGpuHandle handle, ref NvDynamicPstatesInfo info);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus GetCoolerSettingsDelegate(NvPhysicalGpuHandle handle, uint coolerIndex, ref NvGPUCoolerSettings settings);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus ClientFanCoolersGetStatusDelegate(NvPhysicalGpuHandle handle, ref NvFanCoolersStatus status);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate NvStatus GetThermalSettingsDelegate(NvPhysicalGpuHandle handle, uint sensorIndex, ref NvGPUThermalSettings settings);

        /// <summary>
        /// Assigned only once the export is found. GetFunction calls it without a check, so no
        /// function may be fetched before that assignment.
        /// </summary>
        private readonly QueryInterfaceDelegate _queryInterface;
        private readonly GetGpuStringDelegate _getFullName;
        private readonly GetGpuStringDelegate _getVbiosVersionString;

        public NvidiaGraphicApi()
        {
            // A 64-bit process needs the 64-bit library. The name carries no extension, so
            // NativeLibrary.TryLoad applies the platform's naming rules.
            var libraryName = Environment.Is64BitProcess ? "nvapi64" : "nvapi";
            // Passing the assembly with a null search path makes NativeLibrary follow the
            // assembly's DllImportSearchPath setting, or its default probing when the assembly has
            // none.
            if (!NativeLibrary.TryLoad(libraryName, typeof(NvidiaGraphicApi).Assembly, null, out var library))
            {
                FailureReason = $"{libraryName} could not be loaded";
                return;
            }

            if (!NativeLibrary.TryGetExport(library, "nvapi_QueryInterface", out var queryInterface))
            {
                FailureReason = $"{libraryName} does not export nvapi_QueryInterface";
                return;
            }

            _queryInterface = Marshal.GetDelegateForFunctionPointer<QueryInterfaceDelegate>(queryInterface);
            // Initialise is fetched and run before any other lookup. The ids below are requested
            // only after it reports OK.
            var initialize = GetFunction<InitializeDelegate>(0x0150E828);
            if (initialize == null)
            {
                FailureReason = "NvAPI_Initialize is not available";
                return;
            }

            // Any status other than OK ends construction here, with the enum name in the message,
            // such as "NvAPI_Initialize returned NvidiaDeviceNotFound".
            var status = initialize();
            if (status != NvStatus.OK)
            {
                FailureReason = $"NvAPI_Initialize returned {status}";
                return;
            }

            // Each lookup is independent: a zero address leaves only that property or field null
            // and does not affect the others or IsAvailable.
            NvAPI_EnumPhysicalGPUs = GetFunction<EnumPhysicalGPUsDelegate>(0xE5AC921F);
            NvAPI_EnumNvidiaDisplayHandle = GetFunction<EnumNvidiaDisplayHandleDelegate>(0x9ABDD40D);
            NvAPI_GetPhysicalGPUsFromDisplay = GetFunction<GetPhysicalGPUsFromDisplayDelegate>(0x34EF9506);
            _getFullName = GetFunction<GetGpuStringDelegate>(0xCEEE8E9F);
            _getVbiosVersionString = GetFunction<GetGpuStringDelegate>(0xA561FD7D);
            NvAPI_SYS_GetDriverAndBranchVersion = GetFunction<GetDriverAndBranchVersionDelegate>(0x2926AAAD);
            NvAPI_GetDisplayDriverMemoryInfo = GetFunction<GetDisplayDriverMemoryInfoDelegate>(0x774AA982);
            NvAPI_Gpu_GetAllClockFrequencies = GetFunction<GetAllClockFrequenciesDelegate>(0xDCB616C3);
            NvAPI_GPU_GetAllClocks = GetFunction<GetAllClocksDelegate>(0x1BD69F49);
            NvAPI_GPU_GetDynamicPstatesInfoEx = GetFunction<GetDynamicPstatesInfoExDelegate>(0x60DED2ED);
            NvAPI_GPU_GetDynamicPstatesInfo = GetFunction<GetDynamicPstatesInfoDelegate>(0x189A1FDF);
            NvAPI_GPU_GetCoolerSettings = GetFunction<GetCoolerSettingsDelegate>(0xDA141340);
            NvAPI_GPU_ClientFanCoolersGetStatus = GetFunction<ClientFanCoolersGetStatusDelegate>(0x35AED5E8);
            NvAPI_GPU_GetThermalSettings = GetFunction<GetThermalSettingsDelegate>(0xE3640A56);
            // Reached only when every step above succeeded, in which case FailureReason stays
            // null.
            IsAvailable = true;
        }

        /// <summary>
        /// True when the library is loaded and NvAPI_Initialize succeeded; otherwise
        /// FailureReason says which step failed.
        /// </summary>
        public bool IsAvailable { get; }

        public string FailureReason { get; }

        /// <summary>
        /// This and the function properties below are null when the driver does not hand the
        /// function out or construction stopped early, so each call site must check before
        /// invoking.
        /// </summary>
        public EnumPhysicalGPUsDelegate NvAPI_EnumPhysicalGPUs { get; }

        public EnumNvidiaDisplayHandleDelegate NvAPI_EnumNvidiaDisplayHandle { get; }

        public GetPhysicalGPUsFromDisplayDelegate NvAPI_GetPhysicalGPUsFromDisplay { get; }

        public GetDriverAndBranchVersionDelegate NvAPI_SYS_GetDriverAndBranchVersion { get; }

        public GetDisplayDriverMemoryInfoDelegate NvAPI_GetDisplayDriverMemoryInfo { get; }

        public GetAllClockFrequenciesDelegate NvAPI_Gpu_GetAllClockFrequencies { get; }

        public GetAllClocksDelegate NvAPI_GPU_GetAllClocks { get; }

        public GetDynamicPstatesInfoExDelegate NvAPI_GPU_GetDynamicPstatesInfoEx { get; }

        public GetDynamicPstatesInfoDelegate NvAPI_GPU_GetDynamicPstatesInfo { get; }

        public GetCoolerSettingsDelegate NvAPI_GPU_GetCoolerSettings { get; }

        public ClientFanCoolersGetStatusDelegate NvAPI_GPU_ClientFanCoolersGetStatus { get; }

        public GetThermalSettingsDelegate NvAPI_GPU_GetThermalSettings { get; }

        /// <summary>
        /// Property initialisers run before the constructor body, so these values are set even when
        /// IsAvailable is false.
        /// </summary>
        public uint DisplayDriverMemoryInfoVer { get; } = MakeVersion<NvDisplayDriverMemoryInfo>(2);

        public uint GpuClockFrequenciesVer { get; } = MakeVersion<NvGpuClockFrequencies>(3);

        public uint GpuClocksVer { get; } = MakeVersion<NvClocks>(2);

        public uint GpuDynamicPstatesInfoExVer { get; } = MakeVersion<NvDynamicPstatesInfoEx>(1);

        public uint GpuDynamicPstatesInfoVer { get; } = MakeVersion<NvDynamicPstatesInfo>(1);

        public uint GpuCoolerSettingsVer { get; } = MakeVersion<NvGPUCoolerSettings>(2);

        public uint GpuFanCoolersStatusVer { get; } = MakeVersion<NvFanCoolersStatus>(1);

        public uint GpuThermalSettingsVer { get; } = MakeVersion<NvGPUThermalSettings>(2);

        public NvStatus NvAPI_GPU_GetFullName(NvPhysicalGpuHandle handle, out string name) => GetGpuString(_getFullName, handle, out name);

        public NvStatus NvAPI_GPU_GetVbiosVersionString(NvPhysicalGpuHandle handle, out string version) => GetGpuString(_getVbiosVersionString, handle, out version);

        /// <summary>
        /// A missing function yields NoImplementation without any native call. Otherwise value is
        /// set only when the driver reports OK and stays null on any other status.
        /// </summary>
        private static NvStatus GetGpuString(GetGpuStringDelegate function, NvPhysicalGpuHandle handle, out string value)
        {
            value = null;
            if (function == null)
            {
                return NvStatus.NoImplementation;
            }

            // The marshaller hands the driver a buffer of this capacity, so the returned text is
            // bounded by it.
            var buffer = new StringBuilder(64);
            var status = function(handle, buffer);
            if (status == NvStatus.OK)
            {
                value = buffer.ToString();
            }

            return status;
        }

        /// <summary>
        /// Packs the struct's marshalled size into the low 16 bits and the revision above them. For
        /// example, a 24-byte struct at revision 2 gives 24 | (2 &lt;&lt; 16) = 0x20018. The size
        /// must stay below 65536 to keep clear of the revision bits.
        /// </summary>
        private static uint MakeVersion<T>(uint version) => (uint)Marshal.SizeOf<T>() | (version << 16);

        private T GetFunction<T>(uint id) where T : Delegate
        {
            // Returns null rather than throwing when the driver has no function for the id, which
            // is how each optional function drops out.
            var pointer = _queryInterface(id);
            return pointer == 0 ? null : Marshal.GetDelegateForFunctionPointer<T>(pointer);
        }
    }
}
