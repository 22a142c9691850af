// Stand-in for the supplied Cataclysm 4.3.4 client with its RALDEZA.LoginBridge.dll: it plays only
// the bridge's side of the login pipe, then exits. No game runs. Place it in a test client folder
// as Wow.exe (on Linux a script named Wow.exe that runs `dotnet Wow.dll "$@"`).
using System.IO.Pipes;
using System.Text.Json;

var index = Array.IndexOf(args, "-loginpipe");
if (index < 0 || index + 1 >= args.Length) { Console.WriteLine("Started without auto-login; nothing to do."); return; }
await using var pipe = new NamedPipeClientStream(".", args[index + 1], PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
await pipe.ConnectAsync(30_000);
using var reader = new StreamReader(pipe, leaveOpen: true);
await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
using var login = JsonDocument.Parse(await reader.ReadLineAsync() ?? "{}");
string Field(string name) => login.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
string account = Field("account"), password = Field("password");
if (account.Length == 0 || password.Length == 0) { await writer.WriteLineAsync("FAILED The game account and password must not be empty."); return; }
await writer.WriteLineAsync($"STATUS Connecting to the realm as {account.ToUpperInvariant()}…");
await writer.WriteLineAsync("STATUS Authenticated; loading the character list…");
await writer.WriteLineAsync("READY");
