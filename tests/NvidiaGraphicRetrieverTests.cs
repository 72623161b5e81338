using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Xunit;

namespace NvidiaGraphic.Tests
{
    public class NvidiaGraphicRetrieverTests
    {
        private class ListLog : IDtpLog
        {
            public List<string> Messages { get; } = new();

            public void Debug(string message) => Messages.Add(message);

            public void Trace(string message) => Messages.Add(message);

            public void Warning(string message) => Messages.Add(message);

            public void Error(Exception exception, string message) => Messages.Add($"{message} {exception.Message}");
        }

        [Fact]
        public void BothJobsReturnNullAndLogWhyWithoutDriver()
        {
            var log = new ListLog();
            var retriever = new NvidiaGraphicRetriever(log);

            Assert.Null(retriever.GetGraphicStaticInfo());
            Assert.Null(retriever.GetGraphicDynamicInfo());
            Assert.Equal(2, log.Messages.Count(m => m.Contains("reason: nvapi64 could not be loaded")));
        }
    }
}
