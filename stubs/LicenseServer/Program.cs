// Stand-in for the licence server, which can't be had here. It always refuses: every POST to
// /api.php?action=X answers HTTP 403 with ok false, naming the action.
var app = WebApplication.Create(args);
app.MapPost("/api.php", (string? action) => Results.Json(
    new { ok = false, error = "refused", message = $"This stand-in licence server refuses every request ({action})." },
    statusCode: 403));
app.Run();
