// Stand-in for the host SDK's logger interface; the host hands the plug-in its implementation.
namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        void Debug(string message);

        void Trace(string message);

        void Warning(string message);

        void Error(Exception exception, string message);
    }
}
