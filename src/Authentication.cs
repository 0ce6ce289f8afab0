/*
 * Obtains a per-editor API token and keeps it in an encrypted cookie, so later requests from the
 * same browser reuse it. GetCurrentToken unprotects the cookie and checks that it belongs to the
 * signed-in editor's e-mail. If it does not, RefreshToken asks the API for a new token, and
 * SetUserTokenCookie stores "hash||token" protected by ASP.NET Core data protection.
 */
using AdaptiveImages.Helpers;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AdaptiveImages.Teldevik
{
    internal class Authentication
    {
        private Injected<IHttpContextAccessor> _contextAccessor;
        private Injected<IDataProtectionProvider> _dataProtectionProvider;
        private TeldevikImageProvider _imageProvider;

        /// <summary>
        /// The fixed purpose string isolates this protector, so values protected under any other
        /// purpose fail to unprotect here.
        /// </summary>
        private IDataProtector Protector => _dataProtectionProvider.Service.CreateProtector("AdaptiveImages.Teldevik.UserTokenCookie");

        internal Authentication(TeldevikImageProvider imageProvider)
        {
            _imageProvider = imageProvider;
        }

        private async Task<string> RefreshToken(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentNullException("email", "E-mail parameter must not be empty");

            // No per-request header is added here, so the client's default header with the
            // configured API key is what authorizes minting a token for this e-mail.
            var response = await _imageProvider.HttpClient.GetStringAsync($"api/treasury/v1/token?email={Uri.EscapeDataString(email)}&validSeconds={_imageProvider.Settings.TokenExpiration}");
            var dto = JsonSerializer.Deserialize<TokenDto>(response);
            if (dto == null)
                throw new Exception("No token response.");

            // The body carries its own status, separate from the HTTP status code.
            if (dto.Status != StatusCodes.Status200OK)
                throw new Exception("Error retrieving token.");

            return dto.Token?.Key;
        }

        public async Task<string> GetCurrentToken()
        {
            if (!SecurityUtil.IsCmsUser(PrincipalInfo.CurrentPrincipal))
                throw new NotSupportedException("Not supported in non user-specific contexts.");

            var email = SecurityUtil.GetEmail(PrincipalInfo.CurrentPrincipal);
            if (string.IsNullOrWhiteSpace(email))
                throw new SecurityException("Unable to determine e-mail address of current user.");

            var cookieValue = _contextAccessor.Service.HttpContext?.Request.Cookies[_imageProvider.Settings.TokenCookieName];
            var cookieParts = UnprotectCookieValue(cookieValue)?.Split("||");
            // A new token is fetched when the cookie is missing, fails to unprotect, does not
            // split into exactly two parts, or holds the hash of another e-mail, for example after
            // a different editor signs in on the same browser.
            if (string.IsNullOrWhiteSpace(cookieValue) || cookieParts?.Length != 2 || cookieParts?.FirstOrDefault() != GetUserEmailHash(email))
            {
                cookieValue = await RefreshToken(email);
                // A null key becomes an empty string, which SetUserTokenCookie rejects by
                // throwing.
                SetUserTokenCookie(cookieValue ?? "");

                return cookieValue;
            }
            else
                return cookieParts?[1];
        }

        private string GetUserEmailHash(string email)
        {
            if (email == null)
                return null;

            // Lowercasing first makes differently cased spellings of one address give the same
            // 64-character hex digest, and only this hash, not the address, goes into the cookie.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())));
        }

        private string? UnprotectCookieValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            try
            {
                return Protector.Unprotect(value);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private void SetUserTokenCookie(string token)
        {
            if (!SecurityUtil.IsCmsUser(PrincipalInfo.CurrentPrincipal))
                throw new NotSupportedException("Not supported in non user-specific contexts.");

            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentNullException("token", "Token missing.");

            // The cookie ends 30 seconds before the token: the default 300 gives 270 seconds, and
            // a setting of 20 clamps to 0.
            var cookieExpirationSeconds = Math.Max(0, _imageProvider.Settings.TokenExpiration - 30);
            var httpContext = _contextAccessor.Service.HttpContext;
            var protectedValue = Protector.Protect(GetUserEmailHash(SecurityUtil.GetEmail(PrincipalInfo.CurrentPrincipal)) + "||" + token);
            httpContext?.Response.Cookies.Append(_imageProvider.Settings.TokenCookieName, protectedValue, new CookieOptions()
            {
                Expires = DateTimeOffset.UtcNow.AddSeconds(cookieExpirationSeconds),
                HttpOnly = true,
                Secure = httpContext.Request.IsHttps,
                SameSite = SameSiteMode.Lax
            });
        }
    }
}
