using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace RenteRo.External;

/// <summary>Accept one OAuth code on the system browser's loopback redirect.</summary>
internal sealed class GoogleBrowserLogin : IDisposable {
    /// <summary>
    /// Port 0 lets the OS choose a free port; the real port is read back after Start.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private const string Path = "/dusungaming/oauth";
    public readonly string State = RandomHex();
    public readonly string Verifier = RandomHex();
    public string ReturnUri { get; }
    public string Challenge { get; }

    public GoogleBrowserLogin() {
        // Set before Start so the port cannot be shared with another socket.
        listener.Server.ExclusiveAddressUse = true;
        listener.Start();
        ReturnUri = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + Path;
        // The challenge is the base64url SHA-256 of the ASCII verifier. The 32-byte digest is 44
        // base64 characters with one '=' pad; trimming leaves 43, and '+' and '/' become '-' and
        // '_'.
        using (SHA256 hash = SHA256.Create())
            Challenge = Convert.ToBase64String(hash.ComputeHash(Encoding.ASCII.GetBytes(Verifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// BitConverter gives "AB-CD-…" for 32 random bytes; removing dashes and lowering case leaves
    /// 64 lowercase hex characters.
    /// </summary>
    private static string RandomHex() {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    public Task<string> WaitForCode(string language, CancellationToken cancellation) {
        return Task.Run(() => {
            // Stopping the listener on cancellation unblocks AcceptTcpClient, and its exception is
            // then rethrown as OperationCanceledException.
            using (cancellation.Register(listener.Stop))
                while (true) {
                    cancellation.ThrowIfCancellationRequested();
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) when (cancellation.IsCancellationRequested) { throw new OperationCanceledException(cancellation); }
                    using (client) {
                        // A read or write that takes longer than 2 seconds raises IOException,
                        // which is swallowed so the loop moves on to the next connection.
                        client.ReceiveTimeout = 2000;
                        client.SendTimeout = 2000;
                        try {
                            using (NetworkStream stream = client.GetStream()) {
                                byte[] buffer = new byte[8192];
                                int read = 0;
                                string request = "";
                                // Reads until the blank line that ends the headers, until the 8 KB
                                // buffer is full, or until the peer closes. Only the request line
                                // is used.
                                while (read < buffer.Length && !request.Contains("\r\n\r\n")) {
                                    int n = stream.Read(buffer, read, buffer.Length - read);
                                    if (n == 0) break;
                                    read += n;
                                    request = Encoding.ASCII.GetString(buffer, 0, read);
                                }
                                string[] first = request.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                                Uri uri = null;
                                // The request line must be exactly three parts starting with GET.
                                // The target must begin with the callback path plus a query, and
                                // resolving it against ReturnUri must keep that same path.
                                bool valid = first.Length == 3 && first[0] == "GET"
                                    && first[1].StartsWith(Path + "?", StringComparison.Ordinal)
                                    && Uri.TryCreate(new Uri(ReturnUri), first[1], out uri)
                                    && uri.AbsolutePath == Path;
                                NameValueCollection query = HttpUtility.ParseQueryString(valid ? uri.Query : "");
                                string code = query["code"], error = query["error"];
                                // A request is accepted only if its state equals State and it
                                // carries either an error or a code of exactly 64 lowercase hex
                                // characters.
                                valid = valid && query["state"] == State && (error != null
                                    || Regex.IsMatch(code ?? "", @"\A[a-f0-9]{64}\z"));
                                string message = language == "zh" ? "请返回 RenteRo。您可以关闭此标签页。"
                                    : language == "ms" ? "Kembali ke RenteRo. Anda boleh tutup tab ini." : "Return to RenteRo. You can close this tab.";
                                byte[] body = Encoding.UTF8.GetBytes(valid ? message : "");
                                byte[] response = Encoding.ASCII.GetBytes((valid ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                                    "\r\nContent-Type: text/plain; charset=utf-8" +
                                    "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer" +
                                    "\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
                                // The response is written before returning or throwing, so the
                                // browser tab always gets an answer.
                                stream.Write(response, 0, response.Length);
                                stream.Write(body, 0, body.Length);
                                if (valid) {
                                    // A valid error ends the wait with an exception instead of a
                                    // code.
                                    if (error != null) throw new PortalError(error);
                                    return code;
                                }
                            }
                        } catch (System.IO.IOException) { }
                    }
                }
        }, cancellation);
    }

    public void Dispose() {
        listener.Stop();
    }
}
