// Stands in for the CMS server: accepts the machine status and fill notifications the kiosk
// service sends and records each accepted body as one line "<route> <compact json>".
// Usage: Cms [record file] [--urls http://127.0.0.1:5080]; without a record file lines go to stdout.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Options ("--name value" or "--name=value") go to the host; the first other argument names the record file.
var hostArgs = new List<string>();
string? recordPath = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--"))
    {
        hostArgs.Add(args[i]);
        if (!args[i].Contains('=') && i + 1 < args.Length && !args[i + 1].StartsWith("--"))
        {
            hostArgs.Add(args[++i]);
        }
    }
    else if (recordPath == null)
    {
        recordPath = args[i];
    }
}

var builder = WebApplication.CreateBuilder(hostArgs.ToArray());
// Logs go to stderr so stdout carries only the recorded lines.
builder.Logging.ClearProviders();
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}

var app = builder.Build();

TextWriter recordWriter = recordPath == null
    ? Console.Out
    : new StreamWriter(recordPath, append: true) { AutoFlush = true };
var recordLock = new object();
// Relaxed escaping keeps base64 '+' and non-ASCII text as sent.
var recordOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

app.MapPost("/api/machine-code", (HttpRequest request) => Accept(request, "machine-code", body =>
{
    var problems = new List<string>();
    var senderHash = RequiredText(body, "sender_hash", problems);
    if (senderHash != null && !Convert.TryFromBase64String(senderHash, new byte[senderHash.Length], out _))
    {
        problems.Add("sender_hash is not base64");
    }
    RequiredText(body, "machine_code", problems);
    return problems;
}));

app.MapPost("/api/notifications", (HttpRequest request) => Accept(request, "notifications", body =>
{
    var problems = new List<string>();
    var fillStatus = RequiredText(body, "fill_status", problems);
    if (fillStatus != null && fillStatus != "normal" && fillStatus != "almost" && fillStatus != "full")
    {
        problems.Add($"fill_status '{fillStatus}' is not one of normal, almost, full");
    }
    RequiredText(body, "machine_code", problems);
    return problems;
}));

app.Run();

async Task<IResult> Accept(HttpRequest request, string route, Func<JsonObject, List<string>> check)
{
    JsonObject? body;
    try
    {
        body = await JsonNode.ParseAsync(request.Body) as JsonObject;
    }
    catch (JsonException)
    {
        return Refuse("body is not valid JSON");
    }
    if (body == null)
    {
        return Refuse("body is not a JSON object");
    }

    var problems = check(body);
    if (problems.Count > 0)
    {
        return Refuse(string.Join("; ", problems));
    }

    lock (recordLock)
    {
        recordWriter.WriteLine($"{route} {body.ToJsonString(recordOptions)}");
    }
    return Results.Ok();
}

static IResult Refuse(string message)
{
    return Results.Text(message, "text/plain", statusCode: StatusCodes.Status400BadRequest);
}

// Returns the field's text, or null after naming the problem when it is missing, empty or not text.
static string? RequiredText(JsonObject body, string name, List<string> problems)
{
    var node = body[name];
    if (node == null)
    {
        problems.Add($"{name} is missing");
        return null;
    }
    if (node.GetValueKind() != JsonValueKind.String)
    {
        problems.Add($"{name} is not text");
        return null;
    }
    var text = node.GetValue<string>();
    if (text.Length == 0)
    {
        problems.Add($"{name} is empty");
        return null;
    }
    return text;
}
