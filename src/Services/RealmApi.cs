using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NorraNor.Services;

/// <summary>
/// Calls the realm's web API: GET without a body, POST with a JSON body, the session token sent as
/// a bearer token when one is set.
/// </summary>
public sealed class RealmApi : IDisposable
{
    public const string BaseUrl = "https://www.raldeza.info/api/";
    private readonly HttpClient http; private readonly Uri baseUri;
    public string? Token { get; set; }
    public RealmApi(HttpClient? client = null, string? baseUrl = null){http=client ?? new(){Timeout=TimeSpan.FromSeconds(30)};baseUri=new(baseUrl ?? BaseUrl);}
    public async Task<JsonElement> Send(string path, object? body = null)
    {
        using var req=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,new Uri(baseUri,path)){Content=body==null?null:new StringContent(JsonSerializer.Serialize(body),Encoding.UTF8,"application/json")};
        if(Token!=null)req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Token);
        using var response=await http.SendAsync(req); var text=await response.Content.ReadAsStringAsync();
        JsonElement root=default; try{using var document=JsonDocument.Parse(text); root=document.RootElement.Clone();}catch(JsonException) when(!response.IsSuccessStatusCode){}
        // The window shows the message as it is, so the realm's own error text is preferred.
        if(!response.IsSuccessStatusCode)throw new IOException(root.ValueKind==JsonValueKind.Object&&root.TryGetProperty("error",out var error)&&error.ValueKind==JsonValueKind.String ? error.GetString() : $"The realm answered {(int)response.StatusCode} ({response.StatusCode}).");
        return root;
    }
    public void Dispose() => http.Dispose();
}
