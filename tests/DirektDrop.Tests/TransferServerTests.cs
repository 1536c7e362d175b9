/*
 * The server's refusals: a request without the right token, and an upload that did not arrive whole.
 */
using System.Net;
using System.Text.Json;
using System.Web;

namespace DirektDrop.Tests;

public class TransferServerTests
{
    [Fact]
    public async Task WrongTokenIsRefused()
    {
        await using var server = await TestFolders.Server(TestFolders.Create());
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{server.Port}/catalog");
        // An arbitrary 32-character bearer token the server never issued is refused.
        request.Headers.Authorization = new("Bearer", new string('0', 32));
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);
        // A request with no Authorization header at all is refused as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync($"http://127.0.0.1:{server.Port}/catalog")).StatusCode);
    }

    [Fact]
    public async Task UploadWithMissingOrShortFileIsNotCompleted()
    {
        var root = TestFolders.Create();
        await using var server = await TestFolders.Server(root);
        var address = $"http://127.0.0.1:{server.Port}/";
        using var http = new HttpClient();
        // The bearer token is read from the token query parameter of the pair code's URI.
        http.DefaultRequestHeaders.Authorization = new("Bearer", HttpUtility.ParseQueryString(new Uri(server.PairCode("127.0.0.1")).Query)["token"]);
        // The manifest announces a 10-byte file and a 1-byte file, and the test never sends the
        // second one.
        var manifest = new FolderManifest("Teilweise", [], [new(new string('a', 32), "kurz.bin", 10, 0), new(new string('b', 32), "fehlt.bin", 1, 0)]);
        var answer = await http.PostAsync(address + "upload?folder=true", new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(manifest)));
        // The upload answer is JSON whose Id names the upload in the following PUT and POST paths.
        var upload = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("Id").GetString();

        (await http.PutAsync($"{address}upload/{upload}/{new string('a', 32)}", new ByteArrayContent(new byte[4]))).EnsureSuccessStatusCode();
        // With only 4 of 10 bytes received, completing the upload is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync($"{address}upload/{upload}", null)).StatusCode);
        (await http.PutAsync($"{address}upload/{upload}/{new string('a', 32)}", new ByteArrayContent(new byte[10]))).EnsureSuccessStatusCode();
        // Sending the first file in full still leaves completion refused with 409, because the
        // second declared file never arrived.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync($"{address}upload/{upload}", null)).StatusCode);
        // Nothing of a refused upload appears in the server's receive folder.
        Assert.False(Directory.Exists(Path.Combine(root, "server-received", "Teilweise")));
    }
}
