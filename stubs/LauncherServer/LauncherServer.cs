// Server stand-in: on 127.0.0.1 it stands in for the launcher database, the file host and the log server at once.
// It serves the files of a folder by GET (404 for what is missing) and saves each file POSTed to /uploadLogs
// under that folder's uploads/, by its file name.
// Usage: LauncherServer <folder> <port> [command args...]  (with a command: serves while it runs)
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class LauncherServer
{
    public static WebApplication Start(string folder, int port)
    {
        folder = Path.GetFullPath(folder);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), ServeUnknownFileTypes = true });
        app.MapPost("/uploadLogs", async (HttpRequest request) =>
        {
            var uploads = Directory.CreateDirectory(Path.Combine(folder, "uploads")).FullName;
            foreach (var file in (await request.ReadFormAsync()).Files)
            {
                using var content = new MemoryStream();
                await file.CopyToAsync(content);
                File.WriteAllBytes(Path.Combine(uploads, Path.GetFileName(file.FileName)), content.ToArray());
            }
        });
        app.Urls.Add("http://127.0.0.1:" + port);
        app.StartAsync().Wait();
        return app;
    }

    public static void Main(string[] args)
    {
        var app = Start(args[0], int.Parse(args[1]));
        Console.Error.WriteLine("Launcher server stand-in: " + app.Urls.First() + " serves " + Path.GetFullPath(args[0]));
        if (args.Length > 2) Process.Start(args[2], args[3..]).WaitForExit();
        else app.WaitForShutdown();
    }
}
