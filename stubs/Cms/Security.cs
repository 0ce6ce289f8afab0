/*
 * Stand-in for the host CMS's security API, written from this project's callers; not the real host.
 */
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Principal;
using System.Threading;

namespace EPiServer.Security
{
    public static class PrincipalInfo
    {
        /// <summary>The user of the current HTTP request, else the thread's principal.</summary>
        public static IPrincipal? CurrentPrincipal =>
            ServiceLocator.Current?.GetService<IHttpContextAccessor>()?.HttpContext?.User ?? Thread.CurrentPrincipal;
    }
}
