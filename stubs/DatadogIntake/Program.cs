// Stand-in for the hosted Datadog log intake, which can't be had here. On POST /api/v2/logs it
// prints the DD-API-KEY header and the body on one line to standard output and answers 202.
// Start it as: dotnet run --project stubs/DatadogIntake -- --urls https://127.0.0.1:8443
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);

app.MapPost("/api/v2/logs", async (HttpRequest request) => {
    using (var reader = new StreamReader(request.Body)) {
        var body = await reader.ReadToEndAsync();
        Console.WriteLine("DD-API-KEY: " + request.Headers["DD-API-KEY"] + " " + body);
    }

    return Results.StatusCode(StatusCodes.Status202Accepted);
});

app.Run();
