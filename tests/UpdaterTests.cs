using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Updater.exe in a fresh folder with the package's manifest, its origin set to a release server on 127.0.0.1 that the test runs.
public class UpdaterTests : IDisposable {
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    readonly HttpListener server = new();
    readonly List<string> requests = [];
    Action<HttpListenerResponse> answer;

    public UpdaterTests() {
        // Binding port 0 makes the system pick a free port, which is released so HttpListener can
        // take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string origin = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        server.Prefixes.Add(origin);
        server.Start();
        Task.Run(Serve);
        File.Copy(Path.Combine(Package.Folder, "Updater.exe"), Path.Combine(home, "Updater.exe"));
        Directory.CreateDirectory(Path.Combine(home, "extension"));
        File.Copy(Path.Combine(Package.Root, "Setup", "extension", "manifest.json"), Path.Combine(home, "extension", "manifest.json"));
        // Updater.exe reads its origin from this config file beside it, so it only contacts the
        // local server.
        File.WriteAllText(Path.Combine(home, "Updater.exe.config"), "<configuration><appSettings><add key=\"origin\" value=\"" + origin + "\" /></appSettings></configuration>");
    }

    public void Dispose() => server.Close();

    async Task Serve() {
        while (server.IsListening) {
            HttpListenerContext context = await server.GetContextAsync();
            // Serve runs on a pool thread while the test reads requests, so both sides take the
            // lock.
            lock (requests) requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
            // An HttpListenerException, as when the updater drops the connection early, is ignored
            // so Serve keeps listening.
            try { answer(context.Response); context.Response.Close(); } catch (HttpListenerException) { }
        }
    }

    string Ask(string request) {
        byte[] body = Encoding.UTF8.GetBytes(request);
        using var updater = Package.Mono(Path.Combine(home, "Updater.exe"), start => { });
        // The request is framed as a native-messaging host expects: a four-byte length, then the
        // UTF-8 body.
        updater.StandardInput.BaseStream.Write([.. BitConverter.GetBytes(body.Length), .. body]);
        updater.StandardInput.Close();
        var reply = new MemoryStream();
        updater.StandardOutput.BaseStream.CopyTo(reply);
        Package.Exit(updater);
        byte[] framed = reply.ToArray();
        // The reply's length prefix must match exactly the bytes that follow it.
        Assert.Equal(framed.Length - 4, BitConverter.ToInt32(framed));
        return Encoding.UTF8.GetString(framed, 4, framed.Length - 4);
    }

    [Fact]
    public void CheckRejectsAManifestThePublisherDidNotSign() {
        string installed = File.ReadAllText(Path.Combine(home, "extension", "manifest.json"));
        // The hash is never checked because the signature fails first.
        byte[] payload = Encoding.UTF8.GetBytes("{\"version\":\"9.0.0\",\"expires\":\"" + DateTime.UtcNow.AddDays(30).ToString("o") + "\",\"file\":\"torvovex-9.0.0.zip\",\"sha256\":\"" + new string('0', 64) + "\"}");
        // A fresh key, not the publisher's, signs the payload, so verification against the
        // embedded public key fails.
        using var rsa = RSA.Create(2048);
        byte[] signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        answer = response => response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}"));
        Assert.Equal("{\"ok\":false,\"error\":\"Signature invalid\"}", Ask("{\"action\":\"check\"}"));
        Assert.Equal(["GET /releases/latest.json"], requests);
        Assert.Equal(installed, File.ReadAllText(Path.Combine(home, "extension", "manifest.json")));
        // Nothing is staged or swapped, so the extension folder holds only its manifest.
        Assert.Equal([Path.Combine(home, "extension", "manifest.json")], Directory.GetFileSystemEntries(Path.Combine(home, "extension")));
    }

    [Fact]
    public void RequestRules() {
        Assert.Equal("{\"ok\":false,\"error\":\"Unsupported action\"}", Ask("{\"action\":\"update\"}"));
        Assert.Equal("{\"ok\":false,\"error\":\"Invalid message size\"}", Ask(""));
        // Both requests fail before any download, so the server sees nothing.
        Assert.Empty(requests);
    }

    [Fact]
    public void DownloadRules() {
        answer = response => { response.StatusCode = 302; response.RedirectLocation = "/releases/moved.json"; };
        Assert.Equal("{\"ok\":false,\"error\":\"Download rejected\"}", Ask("{\"action\":\"check\"}"));
        // Chunked sending omits Content-Length, and 100,001 bytes is one over the manifest limit,
        // so the streaming check rejects it.
        answer = response => { response.SendChunked = true; response.OutputStream.Write(new byte[100001]); };
        Assert.Equal("{\"ok\":false,\"error\":\"Download too large\"}", Ask("{\"action\":\"check\"}"));
        // The redirect target is never fetched.
        Assert.Equal(["GET /releases/latest.json", "GET /releases/latest.json"], requests);
    }
}
