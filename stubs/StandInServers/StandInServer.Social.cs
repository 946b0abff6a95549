// Stand-in for the web APIs that PrideVexSocial's clients call: the FBConnect subtitle handler,
// the transcription endpoint and the image search. Each answer is worked out from the request.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandInServers
{
    public sealed partial class StandInServer
    {
        class SubtitleJob
        {
            public int Duration;
            public long Length;
            // -2 cancelled, 0 upload, 1 process, 2 completed, as the handler numbers them.
            public int State;
        }

        readonly ConcurrentDictionary<string, SubtitleJob> subtitleJobs = new ConcurrentDictionary<string, SubtitleJob>();

        /// <summary>
        /// The ids of the subtitle jobs that a client cancelled.
        /// </summary>
        public ConcurrentQueue<string> CancelledJobs { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Subtitles for the uploaded length: one cue per started 10 s of the duration given.
        /// </summary>
        static string MakeSRT(long length, int duration)
        {
            int cues = Math.Max(1, (duration + 9) / 10);
            return string.Concat(Enumerable.Range(0, cues).Select(i =>
                $"{i + 1}\n{TimeSpan.FromSeconds(i * 10):hh\\:mm\\:ss},000 --> {TimeSpan.FromSeconds(Math.Min(duration, i * 10 + 10)):hh\\:mm\\:ss},000\nPart {i + 1} of {length} bytes\n\n"));
        }

        void MapSocial()
        {
            app.MapGet("/fbv6subtitle.ashx", (HttpRequest request) =>
            {
                string Query(string name) => request.Query[name].ToString();
                SubtitleJob job = null;
                if (Query("mode") != "init" && !subtitleJobs.TryGetValue(Query("id"), out job))
                    return Results.Json(new { Result = 1, ErrorMessage = "unknown id" });
                switch (Query("mode"))
                {
                    case "init":
                        if (string.IsNullOrEmpty(Query("license")))
                            return Results.Json(new { Result = 2, ErrorMessage = "no licence" });
                        if (!int.TryParse(Query("duration"), out int duration) || !new[] { "mp4", "aac", "mp3" }.Contains(Query("format")))
                            return Results.Json(new { Result = 1, ErrorMessage = "bad format or duration" });
                        string id = Query("id");
                        if (!string.IsNullOrEmpty(id) && subtitleJobs.TryGetValue(id, out job) && job.State == 2)
                            return Results.Json(new { Result = 0, State = 2, Id = id });
                        id = Guid.NewGuid().ToString("N");
                        subtitleJobs[id] = new SubtitleJob() { Duration = duration };
                        return Results.Json(new { Result = 0, State = 0, Id = id, Url = $"{Url}/fbv6upload/{id}" });
                    case "uploaded":
                        job.State = job.Length > 0 ? 1 : -1;
                        break;
                    case "state":
                        // Transcribing takes one poll.
                        if (job.State == 1)
                            job.State = 2;
                        break;
                    case "srt":
                        return Results.Json(new { Result = 0, job.State, Id = Query("id"), Url = job.State == 2 ? $"{Url}/fbv6srt/{Query("id")}" : null });
                    case "cancel":
                        job.State = -2;
                        CancelledJobs.Enqueue(Query("id"));
                        break;
                    default:
                        return Results.Json(new { Result = 1, ErrorMessage = "unknown mode" });
                }
                return Results.Json(new { Result = 0, job.State, Id = Query("id") });
            });
            app.MapPut("/fbv6upload/{id}", async (string id, HttpRequest request) =>
            {
                if (!subtitleJobs.TryGetValue(id, out SubtitleJob job))
                    return Results.NotFound();
                MemoryStream body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                job.Length = body.Length;
                return Results.Ok();
            });
            app.MapGet("/fbv6srt/{id}", (string id) => subtitleJobs.TryGetValue(id, out SubtitleJob job) && job.State == 2
                ? Results.Text(MakeSRT(job.Length, job.Duration))
                : Results.NotFound());

            app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
            {
                if (!request.Headers.Authorization.ToString().StartsWith("Bearer ") || !request.HasFormContentType)
                    return Results.Unauthorized();
                IFormCollection form = await request.ReadFormAsync();
                // Only whisper-1 and srt are accepted here. The public transcription endpoint also
                // takes other response formats, such as json (its default), text and vtt, and
                // answers with a transcript of the audio rather than cues worked out from the
                // file's size.
                if (form["model"] != "whisper-1" || form["response_format"] != "srt" || form.Files["file"] == null || form.Files["file"].Length == 0)
                    return Results.BadRequest();
                // The duration is not sent: a second for each 16 kB.
                return Results.Text(MakeSRT(form.Files["file"].Length, (int)(form.Files["file"].Length / 16000)));
            });

            // 25 results for any query, in pages.
            app.MapGet("/bing/v7.0/images/search", (HttpRequest request) =>
            {
                if (string.IsNullOrEmpty(request.Headers["Ocp-Apim-Subscription-Key"]))
                    return Results.Unauthorized();
                // imageType, count and offset are all required here. The public image search
                // treats them as optional filter and paging values, and it returns images that
                // match q rather than the same 25 results for any query.
                if (request.Query["imageType"] != "AnimatedGif" || !long.TryParse(request.Query["count"], out long count) || !long.TryParse(request.Query["offset"], out long offset))
                    return Results.BadRequest();
                const long total = 25;
                string query = Uri.EscapeDataString(request.Query["q"].ToString());
                var value = Enumerable.Range(0, (int)Math.Max(0, Math.Min(count, total - offset))).Select(i => offset + i).Select(i => new
                {
                    name = $"{request.Query["q"]} {i}",
                    contentUrl = $"{Url}/gifs/{query}/{i}.gif",
                    thumbnailUrl = $"{Url}/gifs/{query}/{i}_preview.gif",
                }).ToArray();
                return Results.Json(new { totalEstimatedMatches = total, currentOffset = offset, nextOffset = offset + value.Length, value });
            });
        }
    }
}
