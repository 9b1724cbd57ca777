// The caller's part of ExchOnlineNoNOwner: one job a command, printing what the job returned.
using System;
using System.IO;
using System.Linq;
using BriteVia;

// Runs one ExchOnlineNoNOwner job chosen by the first argument, passes the remaining arguments to
// it, and prints the string the job returns. An apply command first writes its LINE arguments with
// DumpFile, then runs the script. A read that returns "Success" also prints the dump file's path
// and every line in it. A command or argument count that matches no case prints the usage text and
// exits with 2.
var jobArgs = args.Skip(1).ToArray();
var exchange = new ExchOnlineNoNOwner();
string status = "", result;
switch (args.FirstOrDefault())
{
    case "read" when jobArgs.Length == 2:
        result = exchange.Validalition(jobArgs[0], jobArgs[1], ref status);
        break;
    case "read-app" when jobArgs.Length == 3:
        result = exchange.ModernValidalition(jobArgs[0], jobArgs[1], jobArgs[2], ref status);
        break;
    // More than two arguments means at least one LINE after the user and password. Those lines are
    // written to the dump before PSScriptInvoked runs; apply-app does the same after its three
    // sign-in values.
    case "apply" when jobArgs.Length > 2:
        Console.WriteLine(exchange.DumpFile(jobArgs.Skip(2).ToList()));
        result = exchange.PSScriptInvoked(jobArgs[0], jobArgs[1], ref status);
        break;
    case "apply-app" when jobArgs.Length > 3:
        Console.WriteLine(exchange.DumpFile(jobArgs.Skip(3).ToList()));
        result = exchange.ModernPSScriptInvoked(jobArgs[0], jobArgs[1], jobArgs[2], ref status);
        break;
    default:
        Console.WriteLine("usage: read USER PASSWORD | read-app CLIENTID SECRET DOMAIN\n" +
            "       apply USER PASSWORD LINE... | apply-app CLIENTID SECRET DOMAIN LINE...\n" +
            "LINE: UPN?AuditAdmin?AuditDelegate?AuditOwner, actions joined by ';'");
        return 2;
}
Console.WriteLine(result);
string dump = ExchOnlineNoNOwner.AlterUrlToFileName(ExchOnlineNoNOwner.ExecutionPath) + Path.DirectorySeparatorChar + "NonOwnerINfo.txt";
// The dump is printed only after a read, and only when that read returned "Success".
if (args[0].StartsWith("read") && result == "Success")
{
    Console.WriteLine(dump);
    foreach (string line in File.ReadLines(dump)) Console.WriteLine(line);
}
return 0;
