/*
 * Stand-in for the remote media library's HTTP API (api/treasury/v1/...), written from the
 * provider's calls; not the real service. It serves the folders and files of library.json, the
 * image bytes beside it, issues per-editor tokens and keeps the latest usage report per content.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

/// <summary>
/// Builds an in-process web app over library.json. A middleware accepts a request only when its
/// "APIKEY " authorization header holds one of the two configured keys or an unexpired issued
/// token. It stores that key and a start timestamp in the request items, which the handlers read
/// back for the token endpoint's main-key check and for each reply's milliseconds field. Searches
/// match folder -1 as any folder, add descendant folders when asked, match text without case, order
/// by id and count pages from 1. Usage reports replace earlier ones with the same uniqueId.
/// </summary>
public record Folder(int Id, int Parent, string Name);
public record LibraryFile(int Id, int Folder, string DocumentTitle, string Description, string CopyrightNotice, string[] Keywords, string Filename, int PxWidth, int PxHeight);
public record Library(Folder[] Folders, LibraryFile[] Files);
public record SearchQuery(int FolderId, bool IncludeSubfolders, string? Search, int PageSize, int PageNumber);
public record UsageReport(string UniqueId, int[] FileIds, string Description, string Url, string Label);
public record IssuedToken(string Email, DateTime Expires);

public static class ApiStandIn
{
    /// <summary>Tokens issued so far, by token.</summary>
    public static ConcurrentDictionary<string, IssuedToken> Tokens { get; } = new();

    /// <summary>The latest usage report, by uniqueId.</summary>
    public static ConcurrentDictionary<string, UsageReport> Usage { get; } = new();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var apiKey = app.Configuration["ApiKey"];
        var commonUserApiKey = app.Configuration["CommonUserApiKey"];
        var contentTypes = new FileExtensionContentTypeProvider();
        var library = JsonSerializer.Deserialize<Library>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "library.json")), JsonSerializerOptions.Web)!;

        app.Use(async (context, next) =>
        {
            context.Items["start"] = Stopwatch.GetTimestamp();
            var header = context.Request.Headers.Authorization.ToString();
            var key = header.StartsWith("APIKEY ") ? header[7..] : "";
            var valid = key != "" && (key == apiKey || key == commonUserApiKey || Tokens.TryGetValue(key, out var token) && token.Expires > DateTime.UtcNow);
            if (!valid)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            context.Items["key"] = key;
            await next();
        });

        int Milliseconds(HttpContext context) => (int)Stopwatch.GetElapsedTime((long)context.Items["start"]!).TotalMilliseconds;

        string PathOf(LibraryFile file) => Path.Combine(AppContext.BaseDirectory, "library", file.Filename);

        object ToJson(LibraryFile file, HttpRequest request)
        {
            var baseUrl = $"{request.Scheme}://{request.Host}/api/treasury/v1/files/{file.Id}/";
            return new
            {
                file.Id, file.Folder, file.DocumentTitle, file.Description, file.CopyrightNotice, file.Keywords, file.Filename, file.PxWidth, file.PxHeight,
                FileSize = new FileInfo(PathOf(file)).Length,
                Url = baseUrl + "original",
                Preview = baseUrl + "preview"
            };
        }

        IResult Files(HttpContext context, IEnumerable<LibraryFile> files) =>
            Results.Json(new { status = 200, milliseconds = Milliseconds(context), files = files.Select(file => ToJson(file, context.Request)) });

        IEnumerable<int> Subfolders(int folder) => library.Folders.Where(f => f.Parent == folder).SelectMany(f => Subfolders(f.Id).Prepend(f.Id));

        app.MapGet("api/treasury/v1/token", (HttpContext context, string? email, int validSeconds) =>
        {
            if ((string)context.Items["key"]! != apiKey)
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (string.IsNullOrWhiteSpace(email))
                return Results.Json(new { status = 400, milliseconds = Milliseconds(context) });

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var expires = DateTime.UtcNow.AddSeconds(validSeconds);
            Tokens[token] = new IssuedToken(email, expires);
            Console.WriteLine($"Issued a token for {email}, valid until {expires:O}");
            return Results.Json(new { status = 200, milliseconds = Milliseconds(context), token = new { apikey = token, expires } });
        });

        app.MapGet("api/treasury/v1/folders", (HttpContext context) =>
            Results.Json(new { status = 200, milliseconds = Milliseconds(context), folders = library.Folders }));

        app.MapGet("api/treasury/v1/files", (HttpContext context, string? fileIds) =>
        {
            var ids = (fileIds ?? "").Split(',', StringSplitOptions.TrimEntries);
            return Files(context, library.Files.Where(file => ids.Contains(file.Id.ToString())));
        });

        app.MapPost("api/treasury/v1/files", (HttpContext context, SearchQuery query) =>
        {
            var folders = query.IncludeSubfolders ? Subfolders(query.FolderId).Append(query.FolderId).ToHashSet() : [query.FolderId];
            var search = query.Search ?? "";
            var matches = library.Files
                .Where(file => query.FolderId == -1 || folders.Contains(file.Folder))
                .Where(file => file.Keywords.Append(file.DocumentTitle).Append(file.Filename).Append(file.Description)
                    .Any(text => text.Contains(search, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(file => file.Id)
                .Skip((query.PageNumber - 1) * query.PageSize)
                .Take(query.PageSize);
            return Files(context, matches);
        });

        app.MapGet("api/treasury/v1/files/{id:int}/{variant}", (int id) =>
        {
            var file = library.Files.FirstOrDefault(f => f.Id == id);
            if (file == null)
                return Results.NotFound();
            contentTypes.TryGetContentType(file.Filename, out var contentType);
            return Results.File(File.ReadAllBytes(PathOf(file)), contentType ?? "application/octet-stream");
        });

        app.MapPost("api/treasury/v1/usage", (UsageReport report) =>
        {
            Usage[report.UniqueId] = report;
            Console.WriteLine($"Usage of {report.UniqueId} ({report.Description}, {report.Url}): [{string.Join(",", report.FileIds)}]");
            return Results.Json(new { status = 200 });
        });

        return app;
    }
}
