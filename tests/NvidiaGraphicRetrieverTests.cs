using System.Runtime.InteropServices;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Xunit;

namespace NvidiaGraphic.Tests
{
    /// <summary>
    /// Runs both jobs on the NVIDIA driver stand-in. The stand-in reads its card file from the
    /// process's own environment, so these tests stay in one class and never run in parallel.
    /// </summary>
    public class NvidiaGraphicRetrieverTests
    {
        private const string PnpDeviceId = @"PCI\VEN_10DE&DEV_2684&SUBSYS_16F310DE\4&2C5B4A4C&0&0008";

        // The first card drives a display and its name holds a quote; the second has no display
        // and reports its clock in slot 30, and leaves the video engine and bus domains out.
        private const string Cards = "driver=53105;branch=r530_99\n"
            + "name=NVIDIA GeForce RTX 4090 O'C;vbios=95.02.18.80.87;display=1;dedicated_kb=8388608;available_kb=4194304;base_graphics_khz=2235000;base_memory_khz=10501000;graphics_khz=2520000;memory_khz=10501000;gpu=37;fb=12;video=5;bus=2;fan=45;temperature=61\n"
            + "name=NVIDIA RTX A2000;vbios=94.06.19.00.62;base_graphics_khz=562000;base_memory_khz=1500000;graphics_khz=210000;memory_khz=405000;slot30=2400000;gpu=3;fb=1;fan=30;temperature=42\n";

        // The second row names the second card but is of another device class, so it must not match.
        private const string WmiTable = "__CLASS\tName\tManufacturer\tClassGuid\tPNPDeviceID\n"
            + "Win32_PnPEntity\tNVIDIA GeForce RTX 4090 O'C\tNVIDIA\t{4d36e968-e325-11ce-bfc1-08002be10318}\t" + PnpDeviceId + "\n"
            + "Win32_PnPEntity\tNVIDIA RTX A2000 Audio\tNVIDIA\t{4d36e96c-e325-11ce-bfc1-08002be10318}\tHDAUDIO\\FUNC_01\n";

        /// <summary>
        /// Collects every level into one list, so assertions find a message whatever level the
        /// retriever logged it at. Errors also append the exception's message.
        /// </summary>
        private class ListLog : IDtpLog
        {
            public List<string> Messages { get; } = new();

            public void Debug(string message) => Messages.Add(message);

            public void Trace(string message) => Messages.Add(message);

            public void Warning(string message) => Messages.Add(message);

            public void Error(Exception exception, string message) => Messages.Add($"{message} {exception.Message}");
        }

        /// <summary>
        /// NVAPI_STUB_FILE is set through libc because on Unix Environment.SetEnvironmentVariable
        /// changes only the runtime's managed copy. Native code that reads the process environment
        /// does not see that copy.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        private static extern int unsetenv(string name);

        private static NvidiaGraphicRetriever Start(string cards, ListLog log)
        {
            var wmiFile = Path.Combine(AppContext.BaseDirectory, "wmi.tsv");
            File.WriteAllText(wmiFile, WmiTable);
            Environment.SetEnvironmentVariable("WMI_STUB_FILE", wmiFile);
            if (cards == null)
            {
                // The variable is removed so that a file set by an earlier test in the same
                // process is not still seen. With no file, initialise fails, as the first case of
                // BothJobsReturnNullAndLogWhyWithoutACard expects.
                unsetenv("NVAPI_STUB_FILE");
            }
            else
            {
                var cardFile = Path.Combine(AppContext.BaseDirectory, "gpus.txt");
                File.WriteAllText(cardFile, cards);
                setenv("NVAPI_STUB_FILE", cardFile, 1);
            }

            return new NvidiaGraphicRetriever(log);
        }

        [Fact]
        public void StaticJobRecordsEveryCard()
        {
            // Taken before the run so that CollectionTime can be bounded on both sides.
            var before = DateTimeOffset.UtcNow;
            var records = Start(Cards, new ListLog()).GetGraphicStaticInfo();

            Assert.Equal(2, records.Count);
            Assert.Equal($"DiscreteGraphics_{PnpDeviceId}", records[0].InstanceId);
            Assert.Equal("DiscreteGraphics_GPU1", records[1].InstanceId);
            Assert.InRange(records[1].CollectionTime, before, DateTimeOffset.UtcNow);
            Assert.Equal(new[] { "NVIDIA GeForce RTX 4090 O'C", "NVIDIA RTX A2000" }, records.Select(r => r.StaticInfo.Name));
            Assert.Equal(new[] { "95.02.18.80.87", "94.06.19.00.62" }, records.Select(r => r.StaticInfo.BiosVersion));
            Assert.All(records, r => Assert.Equal("Video Adapter", r.StaticInfo.Description));
            // The driver number 53105 is shown as 531.05, with the last two digits after the
            // point, and every card shares it.
            Assert.All(records, r => Assert.Equal("531.05", r.StaticInfo.DriverVersion));
            Assert.All(records, r => Assert.Equal("GPU", Assert.Single(Assert.Single(r.StaticInfo.Capability))));
            // 8388608 KB divided by 1024 gives 8192 MB. The second card reports no dedicated size,
            // so its value stays null rather than zero.
            Assert.Equal(8192u, records[0].StaticInfo.FrameBufferMb);
            Assert.Null(records[1].StaticInfo.FrameBufferMb);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DynamicJobSamplesEveryCardAndFallsBackWithoutTheNewerApis(bool newerApisMissing)
        {
            var log = new ListLog();
            var samples = Start((newerApisMissing ? "missing=60DED2ED,35AED5E8\n" : "") + Cards, log).GetGraphicDynamicInfo();

            Assert.Equal(new[] { $"DiscreteGraphics_{PnpDeviceId}", "DiscreteGraphics_GPU1" }, samples.Select(s => s.InstanceId));
            var first = samples[0].DynamicInfo;
            var second = samples[1].DynamicInfo;
            Assert.Equal((8192u, 4096u), (first.TotalMemoryMb, first.AvailableMemoryMb));
            // Memory info is fetched per display handle, and the second card drives no display, so
            // both of its memory values stay null.
            Assert.Equal((null, null), (second.TotalMemoryMb, second.AvailableMemoryMb));
            Assert.Equal((2235000u, 10501000u, 2520000u, 10501000u), (first.BaseGpuFrequencyInKhz, first.BaseMemoryFrequencyInKhz, first.CurrentGpuFrequencyInKhz, first.CurrentMemoryFrequencyInKhz));
            // The second card's expected current graphics clock, 1200000, is half of its
            // slot30=2400000 entry.
            Assert.Equal((562000u, 1500000u, 1200000u, 405000u), (second.BaseGpuFrequencyInKhz, second.BaseMemoryFrequencyInKhz, second.CurrentGpuFrequencyInKhz, second.CurrentMemoryFrequencyInKhz));
            Assert.Equal((37u, 12u, 5u, 2u), (first.GpuUtilization, first.MemUtilization, first.EngineUtilization, first.BusUtilization));
            // The absent video and bus domains come out as 0, not null, unlike the memory values
            // above.
            Assert.Equal((3u, 1u, 0u, 0u), (second.GpuUtilization, second.MemUtilization, second.EngineUtilization, second.BusUtilization));
            Assert.Equal((45u, 61), (first.FanSpeedPercent, first.TemperatureCelsius));
            Assert.Equal((30u, 42), (second.FanSpeedPercent, second.TemperatureCelsius));
            // These fallback messages must appear when the newer functions are withheld and be
            // absent otherwise.
            Assert.Equal(newerApisMissing, log.Messages.Any(m => m.Contains("Try NvAPI_GPU_GetDynamicPstatesInfo")));
            Assert.Equal(newerApisMissing, log.Messages.Contains("Not able to get fan speed percent by NvAPI_GPU_ClientFanCoolersGetStatus"));
        }

        /// <summary>
        /// Three ways to have no usable card: no card file, so initialise fails; a withheld
        /// EnumPhysicalGPUs; and a GPU with no display handle.
        /// </summary>
        [Theory]
        [InlineData(null, "reason: NvAPI_Initialize returned NvidiaDeviceNotFound")]
        [InlineData("missing=E5AC921F\nname=NVIDIA RTX A2000;display=1", "NvAPI_EnumPhysicalGPUs is not available")]
        [InlineData("name=NVIDIA RTX A2000;display=0", "No display/gpu handler found, count of gpu: 1")]
        public void BothJobsReturnNullAndLogWhyWithoutACard(string cards, string reason)
        {
            var log = new ListLog();
            var retriever = Start(cards, log);

            Assert.Null(retriever.GetGraphicStaticInfo());
            Assert.Null(retriever.GetGraphicDynamicInfo());
            // Exactly two messages holding the reason are required across the two calls, one for
            // each job.
            Assert.Equal(2, log.Messages.Count(m => m.Contains(reason)));
        }
    }
}
