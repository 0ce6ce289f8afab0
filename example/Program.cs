/*
 * Example host: does the part of the CMS and its image add-on that loads the provider, and no more.
 * It registers the provider, signs editors in (stand-in: the X-Editor header), makes the image
 * picker's calls, edits content and runs scheduled jobs as the CMS scheduler does.
 */
using AdaptiveImages.Helpers;
using AdaptiveImages.Providers;
using AdaptiveImages.Teldevik;
using EPiServer;
using EPiServer.Core;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Claims;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("Teldevik").Get<TeldevikSettings>()!;
SiteDefinition.Current.SiteUrl = new Uri(builder.Configuration["SiteUrl"]!);

builder.Services.AddHttpContextAccessor();
builder.Services.AddDataProtection();
builder.Services.AddInMemoryContent();
builder.Services.AddTeldevik(settings);

var app = builder.Build();
ServiceLocator.Current = app.Services;
var repository = app.Services.GetRequiredService<InMemoryContentRepository>();
SampleContent.Save(repository);

// Sign-in stand-in: X-Editor: <e-mail> makes the request an authenticated editor's.
app.Use((context, next) =>
{
    var email = context.Request.Headers["X-Editor"].ToString();
    if (email != "")
        context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Email, email), new Claim(ClaimTypes.Role, SecurityUtil.EditorRole)], "X-Editor"));
    return next(context);
});

IImageProvider Provider(string name) => ImageProviderFactory.Instance.List().First(provider => provider.Name == name);

IImageProviderOption? FindOption(IEnumerable<IImageProviderOption>? options, string id) =>
    options?.Select(option => option.Id == id ? option : FindOption(option.Children, id)).FirstOrDefault(option => option != null);

var providers = app.MapGroup("/imageproviders/{name}");
providers.MapGet("/options", (string name) => Provider(name).Options);
providers.MapGet("/search", async (string name, string option, string? q, int? page) =>
{
    var provider = Provider(name);
    return FindOption(provider.Options, option) is { } selected
        ? Results.Ok(await provider.SearchAsync(q ?? "", [selected], page))
        : Results.NotFound();
});
providers.MapGet("/assets/{id}", (string name, string id) => Provider(name).GetAsync(id));
providers.MapGet("/assets/{id}/url", (string name, string id) => Provider(name).GetUrlAsync(id));
providers.MapGet("/assets/{id}/download", async (string name, string id) =>
{
    var data = await Provider(name).DownloadAsync(id);
    return Results.File(data.Bytes, data.MimeType);
});

app.MapPost("/content/{id:int}/publish", (int id) => repository.Publish(new ContentReference(id)));
app.MapPost("/content/{id:int}/move", (int id, int to) => repository.Move(new ContentReference(id), new ContentReference(to)));
app.MapDelete("/content/{id:int}", (int id) => repository.Delete(new ContentReference(id)));

// Scheduler stand-in: finds the job by its [ScheduledPlugIn] GUID, creates it through dependency
// injection and runs it; a run in progress can be stopped.
var runningJobs = new ConcurrentDictionary<string, ScheduledJobBase>(StringComparer.OrdinalIgnoreCase);
app.MapPost("/jobs/{guid}", (string guid) =>
{
    var type = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic).SelectMany(assembly => assembly.GetExportedTypes())
        .FirstOrDefault(type => string.Equals(type.GetCustomAttribute<ScheduledPlugInAttribute>()?.GUID, guid, StringComparison.OrdinalIgnoreCase));
    if (type == null)
        return Results.NotFound();

    var job = (ScheduledJobBase)ActivatorUtilities.CreateInstance(app.Services, type);
    job.StatusChanged += (_, status) => Console.WriteLine($"{type.Name}: {status}");
    runningJobs[guid] = job;
    try
    {
        return Results.Text(job.Execute());
    }
    finally
    {
        runningJobs.TryRemove(guid, out _);
    }
});
app.MapPost("/jobs/{guid}/stop", (string guid) =>
{
    if (!runningJobs.TryGetValue(guid, out var job))
        return Results.NotFound();
    job.Stop();
    return Results.Ok();
});

app.Run();
