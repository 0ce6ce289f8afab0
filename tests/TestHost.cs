/*
 * Shared by all tests: the API stand-in in-process on a free loopback port, and one host that
 * registers the provider with AddTeldevik (ImageProviderFactory is process-wide) and starts the
 * usage hosted service as a host does. Tests run one at a time, as they share the current request.
 */
using AdaptiveImages.Helpers;
using AdaptiveImages.Providers;
using AdaptiveImages.Teldevik;
using EPiServer;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Security.Claims;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

internal static class TestHost
{
    public static readonly WebApplication Api = ApiStandIn.Create(["--urls", "http://127.0.0.1:0"]);
    public static readonly string ApiUrl;
    public static readonly string ApiKey = Api.Configuration["ApiKey"]!;
    public static readonly string CommonUserApiKey = Api.Configuration["CommonUserApiKey"]!;
    public static readonly TeldevikSettings Settings;
    public static readonly IHost Host;
    public static readonly TeldevikImageProvider Provider;

    /// <summary>While true, the API stand-in drops each connection, as an unreachable library would.</summary>
    public static bool LibraryUnreachable;

    static TestHost()
    {
        Api.Use((context, next) =>
        {
            if (!LibraryUnreachable)
                return next(context);
            context.Abort();
            return System.Threading.Tasks.Task.CompletedTask;
        });
        Api.StartAsync().GetAwaiter().GetResult();
        ApiUrl = Api.Urls.Single();

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Services.AddHttpContextAccessor().AddInMemoryContent().AddDataProtection();
        Settings = new TeldevikSettings(ApiUrl, ApiKey) { ReportImageUse = true };
        builder.Services.AddTeldevik(Settings);
        Host = builder.Build();
        ServiceLocator.Current = Host.Services;
        SiteDefinition.Current.SiteUrl = new Uri("http://site.test/");
        Host.StartAsync().GetAwaiter().GetResult();
        Provider = ImageProviderFactory.Instance.List().OfType<TeldevikImageProvider>().Single();
    }

    public static InMemoryContentRepository Content => Host.Services.GetRequiredService<InMemoryContentRepository>();

    /// <summary>Makes a new current HTTP request, by the editor with this e-mail, or anonymous for null.</summary>
    public static HttpContext Request(string? editorEmail, string? cookie = null)
    {
        var context = new DefaultHttpContext();
        if (editorEmail != null)
            context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Email, editorEmail), new Claim(ClaimTypes.Role, SecurityUtil.EditorRole)], "test"));
        if (cookie != null)
            context.Request.Headers.Cookie = cookie;
        Host.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        return context;
    }
}
