/*
 * An example back end: connects to the hub at the configured AgentHubUrl, sends it a text on
 * POST /send?text=... and logs every text that the hub sends back.
 */
using Lantenix.Common.Logging;
using Lantenix.Common.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<ILog, Log>();
builder.Services.AddLantenixSignalR(signalR => signalR.AddClient<AgentHubClient>(
    _ => new Uri(builder.Configuration["AgentHubUrl"]),
    client => client
        .AddHubMethods<IAgentHub>()
        .AddClientMethods<IAgentClient>(provider => new AgentClient(provider.GetRequiredService<ILog>()))));
var app = builder.Build();
app.UseLantenixSignalR();
app.MapPost("/send", (string text, IAgentHub hub) => hub.Send(text));
app.Run();

public class AgentHubClient;

public interface IAgentHub
{
    Task Send(string text);
}

public interface IAgentClient
{
    void Receive(string text);
}

public class AgentClient(ILog log) : IAgentClient
{
    public void Receive(string text) => log.This(() => $"Received: {text}").Information().Ignore();
}
