// Stand-in for the Godot executable: `dotnet run --project stubs/Host [-- [scene|ScriptClass] user args]`, commands on stdin.
using System;
using Calbemex.Host;

using var host = HeadlessHost.Boot(args);
Console.WriteLine($"== host: {host.Tree.CurrentScene?.GetType().Name} {host.Tree.CurrentScene?.SceneFilePath} (project {host.ProjectDir}, user dir {host.UserDir})");
Console.WriteLine("== commands: screen | click <name, Parent/Name or text> | type <name> <text> | key <action or key> | wait <seconds> | quit");
while (!host.QuitRequested && Console.ReadLine() is { } line)
{
    if (Console.IsInputRedirected) Console.WriteLine($"> {line}");
    var output = host.Run(line);
    if (output.Length > 0) Console.WriteLine(output);
}
return host.Tree.ExitCode;
