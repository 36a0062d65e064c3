/*
 * Stand-in for the hub server that the back end connects to: one hub at /agenthub that hands every
 * Send(text) on to all connected clients as Receive(text).
 */
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<AgentHub>("/agenthub");
app.Run();

public class AgentHub : Hub
{
    public Task Send(string text) => Clients.All.SendAsync("Receive", text);
}
