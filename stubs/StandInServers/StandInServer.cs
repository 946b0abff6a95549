// Stand-in for the vendor's servers that can't be reached from here: the update feed, the
// problem-report upload, the statistics API and the licence API, which always refuses; and, in
// StandInServer.Social.cs, the web APIs of the social clients. It listens on 127.0.0.1 only;
// VC_SERVER_URL points the program at it.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace StandInServers
{
    public sealed partial class StandInServer : IDisposable
    {
        readonly WebApplication app;
        int reportCount;

        /// <summary>
        /// The base address, http://127.0.0.1:port, without a trailing slash.
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// The version the update feed offers, with UpdateFile as its installer; none when null.
        /// UpdateForcedVersion is the one it offers to a query for forced updates (forced=true),
        /// with the same installer; none when null.
        /// </summary>
        public string UpdateVersion { get; set; }
        public string UpdateForcedVersion { get; set; }
        public string UpdateFile { get; set; }

        /// <summary>
        /// Each report received is stored in a numbered sub-folder: properties.json and its file.
        /// </summary>
        public string ReportsFolder { get; }

        /// <summary>
        /// The statistics received, as "path body".
        /// </summary>
        public ConcurrentQueue<string> StatsReceived { get; } = new ConcurrentQueue<string>();

        StandInServer(int port, string reportsFolder)
        {
            ReportsFolder = reportsFolder ?? Path.Combine(Path.GetTempPath(), "standin-reports-" + Guid.NewGuid().ToString("N"));
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            app = builder.Build();

            app.MapGet("/api/updates/{appName}", (string appName, bool? forced) => (forced == true ? UpdateForcedVersion : UpdateVersion) == null
                ? Results.NotFound()
                : Results.Json(new { version = forced == true ? UpdateForcedVersion : UpdateVersion, url = $"{Url}/files/{Path.GetFileName(UpdateFile)}" }));
            app.MapGet("/files/{name}", (string name) => UpdateFile != null && name == Path.GetFileName(UpdateFile)
                ? Results.File(UpdateFile, "application/octet-stream")
                : Results.NotFound());
            app.MapPost("/api/log/create", SaveReport);
            app.MapPost("/api/stats/{action}", async (string action, HttpRequest request) =>
            {
                StatsReceived.Enqueue("stats/" + action + " " + await new StreamReader(request.Body).ReadToEndAsync());
                return Results.Json(new { Result = 0 });
            });
            // No licence can be had from here: every key is unknown and no guest licence is made.
            app.MapPost("/api/licence/getlicence", () => Results.Json(new { result = 2 }));
            app.MapPost("/api/licence/createguestlicence", () => Results.Json(new { result = 1 }));

            MapSocial();
            app.StartAsync().Wait();
            Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/');
        }

        /// <summary>
        /// Starts listening on 127.0.0.1; port 0 lets the system choose.
        /// </summary>
        public static StandInServer Start(int port = 0, string reportsFolder = null)
        {
            return new StandInServer(port, reportsFolder);
        }

        async Task<IResult> SaveReport(HttpRequest request)
        {
            if (!request.HasFormContentType)
                return Results.BadRequest();
            IFormCollection form = await request.ReadFormAsync();
            if (form.Files.Count == 0 || string.IsNullOrEmpty(form["properties"]))
                return Results.BadRequest();
            string folder = Path.Combine(ReportsFolder, Interlocked.Increment(ref reportCount).ToString());
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(Path.Combine(folder, "properties.json"), form["properties"].ToString());
            foreach (IFormFile file in form.Files)
            {
                using (FileStream target = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName))))
                    await file.CopyToAsync(target);
            }
            return Results.Json(new { result = 0 });
        }

        public void Dispose()
        {
            app.StopAsync().Wait();
            ((IDisposable)app).Dispose();
        }

        /// <summary>
        /// StandInServers [--port N] [--reports DIR] [--update-version V [--update-forced-version V] --update-file F]
        /// </summary>
        static void Main(string[] args)
        {
            string Arg(string name) => args.SkipWhile(x => x != name).Skip(1).FirstOrDefault();
            using (StandInServer server = Start(int.Parse(Arg("--port") ?? "0"), Arg("--reports")))
            {
                server.UpdateVersion = Arg("--update-version");
                server.UpdateForcedVersion = Arg("--update-forced-version");
                server.UpdateFile = Arg("--update-file");
                Console.WriteLine($"Listening on {server.Url}; reports go to {server.ReportsFolder}. Ctrl+C stops.");
                using (ManualResetEventSlim stop = new ManualResetEventSlim())
                {
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                    stop.Wait();
                }
            }
        }
    }
}
