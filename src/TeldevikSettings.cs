/*
 * Provider configuration, validated in the constructor. The host and API key are required, and
 * turning on user-specific authentication requires a common API key for calls made outside an
 * editor's context. The provider reads these values for its base address, default header, token
 * lifetime and cookie name.
 */
using EPiServer.Logging;
using System;

namespace AdaptiveImages.Teldevik
{
    public class TeldevikSettings
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(TeldevikSettings));

        /// <summary>
        /// In seconds; sent as the token's validity and used for the cookie lifetime, which is 30
        /// seconds shorter, so 300 gives a 270-second cookie.
        /// </summary>
        public int TokenExpiration { get; set; } = 300;
        /// <summary>
        /// Name of the cookie that holds the protected e-mail hash and token.
        /// </summary>
        public string TokenCookieName { get; set; } = "BmcUserToken";

        public TeldevikSettings(string apiHost, string apiKey, bool userSpecificAuthentication = false, string? commonUserApiKey = null)
        {
            if (string.IsNullOrWhiteSpace(apiHost))
                throw new ArgumentNullException(nameof(apiHost), "API host name must be specified.");
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentNullException(nameof(apiKey), "API key must be specified.");

            // Without this key, requests outside a CMS user context would have no credentials, and
            // CreateHttpRequestMessageWithToken throws when it finds none.
            if (userSpecificAuthentication && string.IsNullOrWhiteSpace(commonUserApiKey))
                throw new NotSupportedException("When user-specific authentication is enabled, a common user API key must be specified for non user-specific operations.");

            // Only a warning: the key is still stored, but nothing here reads it while
            // user-specific authentication is off.
            if (!userSpecificAuthentication && !string.IsNullOrWhiteSpace(commonUserApiKey))
                _logger.Warning("Common BMC user API key will be ignored as user-specific authentication is disabled.");

            this.UserSpecificAuthentication = userSpecificAuthentication;
            this.CommonUserApiKey = commonUserApiKey;
            this.ApiKey = apiKey;
            this.ApiHost = apiHost;
        }

        /// <summary>
        /// Whether to use user-specific tokens for the integration
        /// </summary>
        public bool UserSpecificAuthentication { get; set; }

        /// <summary>
        /// Host name of the BMC instance (do not include protocol prefix)
        /// </summary>
        public string ApiHost { get; set; }

        /// <summary>
        /// API key of a user
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// API key used for requests made outside a CMS user context, when <see cref="UserSpecificAuthentication"/> is enabled. <br />
        /// Ignored when <see cref="UserSpecificAuthentication"/> is not enabled.
        /// </summary>
        public string? CommonUserApiKey { get; set; }

        /// <summary>
        /// The user account to be used for impersonation in the creation of new tokens for individual users. <br />
        /// Ignored when <see cref="UserSpecificAuthentication"/> is set to false and <see cref="ApiKey" /> must be specified instead.
        /// </summary>
        public string? ServiceAccountUserEmail { get; set; }

        /// <summary>
        /// Whether to report image usage for analytics in BMC
        /// </summary>
        public bool ReportImageUse { get; set; }
    }
}
