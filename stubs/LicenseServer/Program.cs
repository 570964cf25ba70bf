// Stand-in for the licence server, which can't be had. It listens on the loopback URL named in
// BeefRation/license.json and refuses every request (HTTP 403), so the program's sign-in
// check stays in force and no licence is ever issued.
using System.Text.Json;

var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "license.json")));
var url = settings.RootElement.GetProperty("serverUrl").GetString()!;

var app = WebApplication.CreateBuilder(args).Build();
app.Run(context =>
{
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    return context.Response.WriteAsJsonAsync(new { ok = false, message = "许可证服务器为本机替身，不签发许可。" });
});
app.Run(url);
