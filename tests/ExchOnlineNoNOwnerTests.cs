using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Language;
using BriteVia;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Xunit;

// The tests share the dump file, the log and the stand-in's mailboxes beside the test host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class StandInTest
{
    /// <summary>
    /// The apostrophe in the password means any script that pastes it unescaped into a
    /// single-quoted string fails to parse or sign in.
    /// </summary>
    protected const string Admin = "admin@contoso.onmicrosoft.com", Password = "Pa55'word";
    /// <summary>
    /// Each line reads
    /// name&lt;MB&gt;address&lt;AA&gt;AuditAdmin&lt;AD&gt;AuditDelegate&lt;AO&gt;AuditOwner&lt;AS&gt;flag.
    /// Actions are joined by ';' and an empty list is written as null. Read must return exactly
    /// these lines in this order.
    /// </summary>
    protected static readonly string[] Seeded =
    {
        "Adele Vance<MB>adele@contoso.onmicrosoft.com<AA>Update;MoveToDeletedItems;SoftDelete<AD>Update;SendAs<AO>null<AS>True",
        "Ben Walters<MB>ben@contoso.onmicrosoft.com<AA>Update<AD>null<AO>MailboxLogin<AS>False",
        "Conf Room<MB>confroom@contoso.onmicrosoft.com<AA>Update;SendAs<AD>SendOnBehalf<AO>null<AS>True",
    };
    protected readonly ExchOnlineNoNOwner exchange = new ExchOnlineNoNOwner();
    protected string status = "";

    protected static string Beside(string name) =>
        Path.Combine(Path.GetDirectoryName(ExchOnlineNoNOwner.ExecutionPath), name);

    /// <summary>
    /// xUnit builds a new instance for every test, so this cleanup runs before each one.
    /// </summary>
    protected StandInTest()
    {
        File.Delete(Beside("NonOwnerINfo.txt"));
        File.Delete(Beside("mailboxes.state.csv"));
    }

    protected string[] Read()
    {
        Assert.Equal("Success", exchange.Validalition(Admin, Password, ref status));
        return File.ReadAllLines(Beside("NonOwnerINfo.txt"));
    }
}

public class ExchOnlineNoNOwnerTests : StandInTest
{
    [Fact]
    public void ReadWritesOneLinePerMailbox()
    {
        Assert.Equal(Seeded, Read());
        Assert.Equal(Seeded, Read()); // a second read on the same instance writes the dump again
    }

    [Fact]
    public void ReadRefusesWrongOrEmptyCredentials()
    {
        Assert.Contains("Access is denied", exchange.Validalition(Admin, "wrong", ref status));
        Assert.Equal("Credentials is Empty", exchange.Validalition(Admin, "", ref status));
        Assert.Equal("Credentials is Empty", exchange.ModernValidalition("app", "", "contoso.com", ref status));
        Assert.False(File.Exists(Beside("NonOwnerINfo.txt")));
    }

    [Fact]
    public void DumpFileReplacesTheOldFile()
    {
        exchange.DumpFile(new List<string> { "old1", "old2", "old3" });
        Assert.Equal("Success", exchange.DumpFile(new List<string> { "a?b?c?d" }));
        Assert.Equal(new[] { "a?b?c?d" }, File.ReadAllLines(Beside("NonOwnerINfo.txt")));
    }

    [Fact]
    public void ApplySetsTheSavedListsAndDeletesTheDump()
    {
        // More mailboxes than Get-Mailbox returns by default (1000): the last one is set too.
        File.WriteAllLines(Beside("mailboxes.state.csv"), File.ReadAllLines(Beside("mailboxes.csv"))
            .Concat(Enumerable.Range(1, 1000).Select(i => $"User {i},user{i}@contoso.onmicrosoft.com,Update,,,True")));
        // Each line is UPN?AuditAdmin?AuditDelegate?AuditOwner. For ben this turns
        // <AA>Update<AD>null<AO>MailboxLogin into Update;MoveToDeletedItems, SendAs and
        // MailboxLogin, while <AS>False stays as it was.
        exchange.DumpFile(new List<string> { "ben@contoso.onmicrosoft.com?Update;MoveToDeletedItems?SendAs?MailboxLogin", "user1000@contoso.onmicrosoft.com?Update?SendAs?MailboxLogin" });
        Assert.Equal("Success", exchange.PSScriptInvoked(Admin, Password, ref status));
        // A successful apply deletes the dump, so the Read that follows writes a fresh one.
        Assert.False(File.Exists(Beside("NonOwnerINfo.txt")));
        string[] read = Read();
        Assert.Contains("Ben Walters<MB>ben@contoso.onmicrosoft.com<AA>Update;MoveToDeletedItems<AD>SendAs<AO>MailboxLogin<AS>False", read);
        Assert.Contains("User 1000<MB>user1000@contoso.onmicrosoft.com<AA>Update<AD>SendAs<AO>MailboxLogin<AS>True", read);
    }

    [Fact]
    public void ApplyWithoutDumpNamesTheDomain() =>
        Assert.Equal("Failed to Retrieve Information : contoso.com", exchange.PSScriptInvoked("admin@contoso.com", "x", ref status));

    [Fact]
    public void ScriptsQuoteSignInValuesAsLiterals()
    {
        // PowerShell treats both the ASCII apostrophe and the typographic ’ as single quotes, and
        // $(boom) would run as a subexpression inside double quotes. A script that quotes badly
        // therefore either fails to parse or contains a SubExpressionAst.
        const string tricky = "it's ’$(boom)";
        exchange.DumpFile(new List<string> { "a?b?c?d" });
        foreach (string script in new[] { exchange.Getscript(tricky, tricky), exchange.ModernGetscript(tricky, tricky, "contoso.com") })
        {
            Ast ast = Parser.ParseInput(script, out _, out ParseError[] errors);
            Assert.Empty(errors);
            // Every string constant in the script is collected, and tricky must appear among them
            // whole, which proves it was quoted as one literal.
            var literals = ast.FindAll(a => a is StringConstantExpressionAst, true).Select(a => ((StringConstantExpressionAst)a).Value).ToList();
            Assert.Contains(tricky, literals);
            Assert.Contains(Beside("NonOwnerINfo.txt"), literals);
            Assert.Empty(ast.FindAll(a => a is SubExpressionAst, true));
        }
    }

    [Fact]
    public void LogAppendsAndRestartsOver10MB()
    {
        string log = Beside("NonOwnerOnlineLOG.txt");
        // The 11 MiB of zeros is above the 10 MB limit. So the first write starts the log over,
        // and the second appends to it, leaving exactly two lines, each ending in three spaces and
        // the message.
        File.WriteAllBytes(log, new byte[11 * 1024 * 1024]);
        exchange.WriteErrorLog("first");
        exchange.WriteErrorLog("second");
        string[] lines = File.ReadAllLines(log);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("   first", lines[0]);
        Assert.EndsWith("   second", lines[1]);
    }
}

/// <summary>Starts the sign-in stand-in where the test host's HTTPS_PROXY and SSL_CERT_FILE point.</summary>
public sealed class SignIn : IDisposable
{
    private readonly Process process;

    public SignIn()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SignInStandIn.dll"));
        start.ArgumentList.Add(new Uri(Environment.GetEnvironmentVariable("HTTPS_PROXY")).Port.ToString());
        start.ArgumentList.Add(Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
        process = Process.Start(start);
        process.StandardOutput.ReadLine();
    }

    public void Dispose() => process.Kill();
}

public class AppSecretTests : StandInTest, IClassFixture<SignIn>
{
    const string AppId = "6f1c2a9e-3b7d-4e21-9a54-0c8d7e6f5a43", Secret = "app-secret-1", Domain = "contoso.onmicrosoft.com";

    [Fact]
    public void ReadWithAppSecret()
    {
        Assert.Equal("Success", exchange.ModernValidalition(AppId, Secret, Domain, ref status));
        Assert.Equal(Seeded, File.ReadAllLines(Beside("NonOwnerINfo.txt")));
    }

    [Fact]
    public void ReadWithWrongSecretReturnsTheSignInError()
    {
        // Clearing ADAL's shared cache stops a token cached by an earlier test for this app from
        // being reused, which would skip the secret check.
        TokenCache.DefaultShared.Clear();
        Assert.Contains("AADSTS7000215: Invalid client secret", exchange.ModernValidalition(AppId, "wrong", Domain, ref status));
        Assert.False(File.Exists(Beside("NonOwnerINfo.txt")));
    }

    [Fact]
    public void ApplyWithAppSecretSetsTheSavedLists()
    {
        exchange.DumpFile(new List<string> { "confroom@contoso.onmicrosoft.com?Update?SendAs?MailboxLogin" });
        // Set-ExecutionPolicy, the script's first line, is refused off Windows; the rest still runs.
        Assert.Equal("Operation is not supported on this platform.", exchange.ModernPSScriptInvoked(AppId, Secret, Domain, ref status));
        // The apply still consumes the dump even though it returns an error, and the saved lists
        // show up in the next read.
        Assert.False(File.Exists(Beside("NonOwnerINfo.txt")));
        Assert.Contains("Conf Room<MB>confroom@contoso.onmicrosoft.com<AA>Update<AD>SendAs<AO>MailboxLogin<AS>True", Read());
    }
}
