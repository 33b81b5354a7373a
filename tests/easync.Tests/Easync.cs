using System.Text.Json;

namespace easync.Tests;

// Runs the program as its command line does, in a folder of its own.
public sealed class Easync : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("easync").FullName;

    public string PathOf(string name)
    {
        return Path.Combine(Dir, name);
    }

    // Writes a task file for the action on model.qea and package Model / Requirements.
    public string Task(string name, string action, string data = "{}", string config = "")
    {
        var path = PathOf(name);
        File.WriteAllText(path, $$"""
            {"config": {"action": "{{action}}", "eaProjectPath": {{JsonSerializer.Serialize(PathOf("model.qea"))}},
              "eaPackage": ["Model", "Requirements"] {{config}}},
             "rvVersion": "2.20", "data": {{data}}}
            """);
        return path;
    }

    // The exit code and what the program wrote to standard output and standard error.
    public static (int code, string output, string error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOutput, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var code = (int)typeof(ProgramOptions).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOutput);
            Console.SetError(oldError);
        }
    }

    public void Dispose()
    {
        Directory.Delete(Dir, true);
    }
}
