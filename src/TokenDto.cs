/*
 * Maps a token response whose "token" object holds an API key string and the time that key
 * expires.
 */
using System;
using System.Text.Json.Serialization;

namespace AdaptiveImages.Teldevik
{
    internal class TokenDto : DtoBase
    {
        [JsonPropertyName("token")]
        public ApiKey Token { get; set; }

        internal class ApiKey
        {
            [JsonPropertyName("apikey")]
            public string Key { get; set; }

            [JsonPropertyName("expires")]
            public DateTime Expires { get; set; }
        }
    }
}
