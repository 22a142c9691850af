/*
 * Checks RealmApi.Send against a FakeHandler. Calls without a body go out as GET, and calls with a
 * body go out as POST with that body as JSON. The bearer token is sent only once Token is set. On
 * a refused status, the realm's own error text becomes the IOException message.
 */
using System.Net;
using NorraNor.Services;

namespace NorraNor.Tests;

/// <summary>
/// The realm calls behind the status line, sign-in and the shop, as the window makes them.
/// </summary>
public sealed class RealmApiTests
{
    /// <summary>
    /// Base ends with a slash, so new Uri(baseUri, path) appends paths such as realm/status instead
    /// of replacing the last segment.
    /// </summary>
    const string Base = "https://realm.test/api/";

    [Fact]
    public async Task SignInThenShopSendsTheTokenAndJsonBodies()
    {
        var realm = new FakeHandler().Add(Base + "realm/status", """{"online":true,"players":3}""").Add(Base + "auth/login", """{"token":"t-1","username":"THRALL"}""")
            .Add(Base + "shop/catalog", """{"points":50,"tokens":2,"items":[]}""").Add(Base + "shop/purchase", """{"message":"Sent by mail."}""");
        using var api = new RealmApi(realm.Client(), Base);
        Assert.Equal(3, (await api.Send("realm/status")).GetProperty("players").GetInt32());
        // The login answer's token is stored on the client, so every later call carries it.
        api.Token = (await api.Send("auth/login", new { login = "thrall", password = "doomhammer" })).GetProperty("token").GetString();
        Assert.Equal(50, (await api.Send("shop/catalog")).GetProperty("points").GetInt32());
        // The anonymous object uses snake_case names because Send serializes with default options,
        // which keep property names exactly as declared.
        Assert.Equal("Sent by mail.", (await api.Send("shop/purchase", new { item_id = 5, character_guid = 9, request_key = "k" })).GetProperty("message").GetString());
        Assert.Equal([HttpMethod.Get, HttpMethod.Post, HttpMethod.Get, HttpMethod.Post], realm.Sent.Select(s => s.Request.Method));
        // Token was still null during sign-in, so no Authorization header was sent.
        Assert.Null(realm.Sent[1].Request.Headers.Authorization);
        Assert.Equal("""{"login":"thrall","password":"doomhammer"}""", realm.Sent[1].Body);
        Assert.Equal("Bearer t-1", realm.Sent[2].Request.Headers.Authorization?.ToString());
        Assert.Equal("""{"item_id":5,"character_guid":9,"request_key":"k"}""", realm.Sent[3].Body);
    }

    [Fact]
    public async Task RefusedSignInThrowsTheRealmsError()
    {
        // A 401 whose body is an object with a string error property makes Send throw that text
        // instead of the status code message.
        var realm = new FakeHandler().Add(Base + "auth/login", """{"error":"Wrong account name or password."}""", HttpStatusCode.Unauthorized);
        using var api = new RealmApi(realm.Client(), Base);
        var error = await Assert.ThrowsAsync<IOException>(() => api.Send("auth/login", new { login = "thrall", password = "x" }));
        Assert.Equal("Wrong account name or password.", error.Message);
    }
}
