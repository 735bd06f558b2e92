// Stand-in for the servers the game calls and that can't be had here: the game's REST back end (Accounts.cs),
// the operator service of the game server (Operator.cs) and a small chain with the Amber token, the battle
// contract and the gas station (Chain.cs). One program, state in memory, bound to where --urls says, e.g.
//   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
// Settings are read from environment variables or from --KEY=value arguments (listed at the top of each file).
// Tests can start it in-process: BackendHost.Build(new[] { "--urls", url }).StartAsync().
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace StandIn.Backend
{
    public static class BackendHost
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            WebApplication app = builder.Build();
            Store store = new Store(app.Configuration);
            Accounts.Map(app, store);
            Operator.Map(app, store);
            ChainApi.Map(app, store);
            return app;
        }
    }

    // Reading JSON bodies: a body that is not a JSON object reads as an empty object.
    public static class Body
    {
        public static async Task<JsonElement> Read(HttpRequest request)
        {
            try
            {
                using (JsonDocument doc = await JsonDocument.ParseAsync(request.Body))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        return doc.RootElement.Clone();
                }
            }
            catch (JsonException) { }
            catch (IOException) { }
            return JsonDocument.Parse("{}").RootElement.Clone();
        }

        // A field as text: strings as they are, numbers and booleans as written, missing or null as null.
        public static string Str(JsonElement body, string name)
        {
            if (!body.TryGetProperty(name, out JsonElement v) || v.ValueKind == JsonValueKind.Null)
                return null;
            return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
        }
    }
}
