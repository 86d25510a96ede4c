// Starts the example host: dotnet run --project example -- <config.sql> <adapter type> <adapter name> "<connection string>" <frames.csv> [command ...]
using System;
using System.IO;
using Example;

// A missing argument exits with 2 and an initialization failure with 1, so a caller can tell them
// apart from success, which returns 0.
if (args.Length < 5)
{
    Console.Error.WriteLine("usage: example <config.sql> <adapter type> <adapter name> \"<connection string>\" <frames.csv> [command ...]");
    return 2;
}

using Host host = new(File.ReadAllText(args[0]), args[1], args[2], args[3], Console.WriteLine);

try
{
    host.Adapter.Initialize();
}
catch (Exception ex)
{
    Console.Error.WriteLine($"{args[2]} failed to initialize: {ex.Message}");
    return 1;
}

host.QueueFrames(File.ReadLines(args[4]));

// Commands run only after every frame has been queued; a failing command is reported and the rest
// still run.
foreach (string command in args[5..])
{
    try
    {
        Console.WriteLine($"> {command}{Environment.NewLine}{host.Run(command)}");
    }
    catch (Exception ex)
    {
        // Run calls MethodInfo.Invoke, which wraps a command's own exception in
        // TargetInvocationException, so the inner message is the one shown.
        Console.Error.WriteLine($"{command} failed: {(ex.InnerException ?? ex).Message}");
    }
}

return 0;
