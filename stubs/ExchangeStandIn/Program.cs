// Stand-in for Exchange Online's remote PowerShell endpoint. libpsrpclient (stubs/psrpclient.c) starts
// this program for each remote shell, with the sign-in user and password in PSRP_USER and PSRP_PASSWORD.
// It accepts the tenant's admin with its password, or <appId>@<domain> with "Bearer <token>" where the
// sign-in stand-in issued that token for that app; any other sign-in exits at once, which the library
// reports as "Access is denied". An accepted one becomes PowerShell's out-of-process server over
// stdin/stdout, with the session configuration Exchange.pssc.
using System;
using System.IO;
using System.Text.Json;
using Microsoft.PowerShell;

string dir = AppContext.BaseDirectory;
var tenant = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "tenant.json"))).RootElement;
string user = Environment.GetEnvironmentVariable("PSRP_USER") ?? "";
string password = Environment.GetEnvironmentVariable("PSRP_PASSWORD") ?? "";
bool admin = user == tenant.GetProperty("admin").GetString() && password == tenant.GetProperty("password").GetString();
bool app = password.StartsWith("Bearer ") && Token.Verify(tenant, password.Substring(7)) == user;
if (!admin && !app)
{
    return 5;
}
Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(dir, "Modules") + Path.PathSeparator + Environment.GetEnvironmentVariable("PSModulePath"));
string[] serverArgs = { "-s", "-NoLogo", "-NoProfile", "-ConfigurationFile", Path.Combine(dir, "Exchange.pssc") };
return UnmanagedPSEntry.Start(serverArgs, serverArgs.Length);
