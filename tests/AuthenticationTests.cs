using AdaptiveImages.Teldevik;
using System.Threading.Tasks;
using Xunit;

namespace Tests;

public class AuthenticationTests
{
    [Fact]
    public async Task Each_editor_gets_a_token_once_kept_in_a_protected_cookie()
    {
        var provider = new TeldevikImageProvider(new TeldevikSettings(TestHost.ApiUrl, TestHost.ApiKey, true, TestHost.CommonUserApiKey)) { Name = "teldevik-tokens" };
        var issued = ApiStandIn.Tokens.Count;

        var first = TestHost.Request("anna@example.com");
        var options = provider.Options;
        Assert.Equal(4, options.Count);
        Assert.Equal(issued + 1, ApiStandIn.Tokens.Count);
        var cookie = first.Response.Headers.SetCookie.ToString().Split(';')[0];
        Assert.StartsWith(provider.Settings.TokenCookieName + "=", cookie);
        // No issued token appears anywhere in the cookie value, so the cookie carries the token
        // only in protected form.
        Assert.DoesNotContain(ApiStandIn.Tokens.Keys, cookie.Contains);

        TestHost.Request("anna@example.com", cookie);
        Assert.NotEmpty(await provider.SearchAsync("", [options[0]]));
        Assert.Equal(issued + 1, ApiStandIn.Tokens.Count);

        // The cookie belongs to anna, so bob presenting it still causes a second token, bringing
        // the count to issued + 2.
        TestHost.Request("bob@example.com", cookie);
        Assert.NotEmpty(await provider.SearchAsync("", [options[0]]));
        Assert.Equal(issued + 2, ApiStandIn.Tokens.Count);
        Assert.Contains(ApiStandIn.Tokens.Values, token => token.Email == "bob@example.com");
    }

    [Fact]
    public async Task Calls_outside_an_editor_context_use_the_common_key()
    {
        // The provider's own key is refused, so only the common key can get this answer.
        var provider = new TeldevikImageProvider(new TeldevikSettings(TestHost.ApiUrl, "not-the-key", true, TestHost.CommonUserApiKey)) { Name = "teldevik-common" };
        TestHost.Request(null);

        Assert.Equal("Coffee mug", (await provider.GetAsync("2")).Name);
    }
}
