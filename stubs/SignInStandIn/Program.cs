// Stand-in for the sign-in service at login.windows.net that ADAL calls. It listens on 127.0.0.1 as an
// HTTPS proxy (the caller sets HTTPS_PROXY), ends TLS itself with a certificate for login.windows.net
// from a CA that it makes at each start and writes as PEM (the caller trusts it through SSL_CERT_FILE),
// and answers ADAL's instance discovery and client-credentials token request: a token (Token.cs) only
// for an app id and secret registered in tenant.json, the OAuth error otherwise.
// Usage: SignInStandIn [port, default 5055] [CA file, default signin-standin-ca.pem in the temp folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

// Unlike login.windows.net, this answers only two requests: instance discovery and the
// client-credentials token request. The discovery reply carries only tenant_discovery_endpoint,
// any other request gets 404, and the tokens it issues are Token.cs strings rather than the
// service's signed JWTs.
const string Host = "login.windows.net";
int port = args.Length > 0 ? int.Parse(args[0]) : 5055;
string caFile = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "signin-standin-ca.pem");
var tenant = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tenant.json"))).RootElement;

var caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=Sign-in stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var leafKey = RSA.Create(2048);
var leafRequest = new CertificateRequest("CN=" + Host, leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName(Host);
leafRequest.CertificateExtensions.Add(names.Build());
leafRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
using var leafPublic = leafRequest.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
var leaf = X509CertificateLoader.LoadPkcs12(leafPublic.CopyWithPrivateKey(leafKey).Export(X509ContentType.Pkcs12), null);
File.WriteAllText(caFile, ca.ExportCertificatePem());

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Sign-in stand-in on 127.0.0.1:{port}, CA certificate in {caFile}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    {
        try
        {
            Stream stream = client.GetStream();
            if (ReadHead(stream)?.StartsWith("CONNECT " + Host + ":443 ") != true)
            {
                await Reply(stream, "502 Bad Gateway", "");
                return;
            }
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
            var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(leaf);
            for (string head; (head = ReadHead(tls)) != null;)
            {
                string[] lines = head.Split("\r\n");
                int length = 0;
                foreach (string line in lines)
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line.Substring(15).Trim());
                byte[] body = new byte[length];
                await tls.ReadExactlyAsync(body);
                await Answer(tls, lines[0].Split(' '), Encoding.UTF8.GetString(body));
            }
        }
        catch (Exception ex) when (ex is IOException || ex is System.Security.Authentication.AuthenticationException)
        {
        }
    }
}

Task Answer(Stream tls, string[] request, string body)
{
    var url = new Uri("https://" + Host + request[1]);
    string[] path = url.AbsolutePath.Trim('/').Split('/');
    if (request[0] == "GET" && url.AbsolutePath == "/common/discovery/instance")
    {
        var authorize = new Uri(HttpUtility.ParseQueryString(url.Query)["authorization_endpoint"]);
        string discovered = "https://" + Host + "/" + authorize.AbsolutePath.Trim('/').Split('/')[0] + "/.well-known/openid-configuration";
        return Reply(tls, "200 OK", JsonSerializer.Serialize(new Dictionary<string, string> { ["tenant_discovery_endpoint"] = discovered }));
    }
    // The secret is checked only against the apps in tenant.json, for tenant.json's single domain.
    // The resource field is echoed back unchecked, whereas the real service rejects an unknown
    // resource.
    if (request[0] == "POST" && path.Length == 3 && path[1] == "oauth2" && path[2] == "token")
    {
        var form = HttpUtility.ParseQueryString(body);
        string clientId = form["client_id"] ?? "";
        bool known = path[0] == tenant.GetProperty("domain").GetString() && form["grant_type"] == "client_credentials"
            && tenant.GetProperty("apps").TryGetProperty(clientId, out var secret) && secret.GetString() == form["client_secret"];
        if (!known)
            return Reply(tls, "401 Unauthorized", JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["error"] = "invalid_client",
                ["error_description"] = $"AADSTS7000215: Invalid client secret provided for app '{clientId}' in tenant '{path[0]}'."
            }));
        string token = Token.Issue(tenant, clientId + "@" + path[0], DateTimeOffset.UtcNow.AddSeconds(3599));
        return Reply(tls, "200 OK", JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["token_type"] = "Bearer", ["expires_in"] = "3599", ["resource"] = form["resource"], ["access_token"] = token
        }));
    }
    return Reply(tls, "404 Not Found", "");
}

static async Task Reply(Stream stream, string status, string json)
{
    byte[] body = Encoding.UTF8.GetBytes(json);
    string head = $"HTTP/1.1 {status}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {body.Length}\r\n\r\n";
    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
    await stream.WriteAsync(body);
}

static string ReadHead(Stream stream)
{
    var head = new StringBuilder();
    for (int b; !head.ToString().EndsWith("\r\n\r\n");)
    {
        if ((b = stream.ReadByte()) < 0)
            return null;
        head.Append((char)b);
    }
    return head.ToString();
}
