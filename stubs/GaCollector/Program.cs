// Stand-in for the tracking-pixel collector at www.google-analytics.com, which can't be had here.
// Listens where --urls says (127.0.0.1 only), answers GET /__utm.gif with a 1x1 GIF and prints
// each hit's query string on standard output, one line a hit.
var builder = WebApplication.CreateBuilder(args);
// Keeps the request logs quiet so that each hit is printed once; the startup lines stay.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

// A 1x1 transparent GIF.
byte[] pixel = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");

app.MapGet("/__utm.gif", (HttpRequest request) =>
{
    Console.WriteLine(request.QueryString);
    return Results.File(pixel, "image/gif");
});

app.Run();
