// The ASP.NET Core example: every request is monitored by UseRenmelor(), and ILogger messages go
// through the Renmelor provider with the request's ids. Start it with
//   dotnet run --project examples/AspNetCore -- --urls http://127.0.0.1:5080
// and renmelor_agent_apiKey / renmelor_agent_report_rest_baseUrl set.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Renmelor.Agent.Log.AspNetCore;
using Renmelor.Agent.Wrapper.ASP;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.AddProvider(new RenmelorLoggerProvider());

WebApplication app = builder.Build();
app.UseRenmelor();

HttpClient httpClient = new HttpClient();

// Answers "hello", logging a message inside a scope.
app.MapGet("/hello", (ILogger<HelloEndpoint> logger) =>
{
    using (logger.BeginScope("hello scope"))
    {
        logger.LogInformation("Saying hello");
    }
    return "hello";
});

// Throws, so the request is reported erroneous and answered with 500.
app.MapGet("/fail", (Func<string>)(() => throw new InvalidOperationException("This endpoint always fails")));

// Calls the given URL with HttpClient and answers its status code.
app.MapGet("/call", async (string url) =>
{
    using (HttpResponseMessage response = await httpClient.GetAsync(url))
    {
        return ((int)response.StatusCode).ToString();
    }
});

app.Run();

/// <summary>
/// The log category of the /hello endpoint.
/// </summary>
class HelloEndpoint
{
}
