// The host's part: hands the plug-in a console logger, runs both jobs and prints their records.
using System.Text.Encodings.Web;
using System.Text.Json;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

var retriever = new NvidiaGraphicRetriever(new ConsoleLog());
Print("Static records", retriever.GetGraphicStaticInfo());
Print("Dynamic samples", retriever.GetGraphicDynamicInfo());

static void Print<T>(string title, List<T> records) =>
    Console.WriteLine(records == null
        ? $"{title}: no NVIDIA graphics card was found"
        : $"{title}:{Environment.NewLine}{JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })}");

/// <summary>
/// Writes the plug-in's log to standard error, so standard output holds the records alone.
/// </summary>
class ConsoleLog : IDtpLog
{
    public void Debug(string message) => Console.Error.WriteLine($"debug: {message}");

    public void Trace(string message) => Console.Error.WriteLine($"trace: {message}");

    public void Warning(string message) => Console.Error.WriteLine($"warning: {message}");

    public void Error(Exception exception, string message) => Console.Error.WriteLine($"error: {message} {exception}");
}
