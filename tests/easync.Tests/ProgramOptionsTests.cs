/*
 * Checks how ProgramOptions turns a command line into a mode, paths and option lists. The task
 * files it reads are written by the Easync helper into a temporary folder, which also holds the
 * model path they name. Direct constructor calls expose the exceptions themselves, while
 * Easync.Run goes through the entry point and sees only the exit code and the text on standard
 * output or standard error.
 */
namespace easync.Tests;

public class ProgramOptionsTests
{
    [Fact]
    public void VersionPrintsTheVersion()
    {
        var (code, output, _) = Easync.Run("--version");
        Assert.Equal(0, code);
        Assert.Equal("easync 1.0", output.Trim());
    }

    [Fact]
    public void EachActionSetsModeAndPaths()
    {
        using var run = new Easync();
        File.WriteAllText(run.PathOf("model.qea"), "");
        var model = run.PathOf("model.qea");

        var export = new ProgramOptions(new[] { run.Task("export.json", "export") });
        Assert.Equal(ProgramOptions.Mode.ExportReq, export.mode);
        // For export the task file is the input and the model is both the output and the project.
        // Import reverses this: it reads the model and writes beside the task file, with .out.json
        // in place of .json. Import-result reads the task file.
        Assert.Equal((run.PathOf("export.json"), model, model), (export.inputPath, export.outputPath, export.eaPath));
        Assert.Equal(new[] { "Model", "Requirements" }, export.packagePath);
        Assert.Equal("2.20", export.rvVersion);

        var import = new ProgramOptions(new[] { run.Task("import.json", "import") });
        Assert.Equal(ProgramOptions.Mode.ImportArch, import.mode);
        Assert.Equal((model, run.PathOf("import.out.json"), model), (import.inputPath, import.outputPath, import.eaPath));

        var result = new ProgramOptions(new[] { run.Task("result.json", "import-result") });
        Assert.Equal(ProgramOptions.Mode.ImportResult, result.mode);
        Assert.Equal((run.PathOf("result.json"), model), (result.inputPath, result.eaPath));

        // The emf verb takes the -i and -o paths unchanged, so out.svg stays relative.
        var emf = new ProgramOptions(new[] { "emf", "-i", model, "-o", "out.svg" });
        Assert.Equal((ProgramOptions.Mode.EmfConvert, model, "out.svg"), (emf.mode, emf.inputPath, emf.outputPath));
    }

    [Fact]
    public void TaskConfigListsReplaceDefaults()
    {
        using var run = new Easync();
        var defaults = new ProgramOptions(new[] { run.Task("defaults.json", "export") });
        // Given lists replace these defaults rather than adding to them, as the next call shows
        // for excludedTypes.
        Assert.Equal(new[] { "Text", "Note", "Boundary" }, defaults.excludedElemTypes);

        var options = new ProgramOptions(new[] { run.Task("task.json", "export", config:
            """, "excludedTypes": ["Note"], "eaAttributes": ["alias"], "eaTaggedValues": ["priority"], "taggedValueTypes": {"notes": "Type=Memo;"}""") });
        Assert.Equal(new[] { "Note" }, options.excludedElemTypes);
        Assert.Equal(new[] { "alias" }, options.eaAttributes);
        // Each name from eaTaggedValues maps to an empty string, merged with the entries of
        // taggedValueTypes.
        Assert.Equal(new Dictionary<string, string> { { "priority", "" }, { "notes", "Type=Memo;" } }, options.eaTaggedValues);
    }

    [Fact]
    public void BadArgumentsFailWithTheirMessage()
    {
        using var run = new Easync();
        var (code, output, error) = Easync.Run();
        Assert.Equal(1, code);
        // With no arguments, the usage goes to standard output, not standard error, and the exit
        // code is still 1.
        Assert.StartsWith("usage: easync", output);

        (code, _, error) = Easync.Run("nosuchfile.json");
        Assert.Equal(1, code);
        Assert.Contains("Can't read nosuchfile.json", error);

        (code, _, error) = Easync.Run(run.Task("bad.json", "sync"));
        Assert.Equal(1, code);
        Assert.Contains("Bad config: unsupported action \"sync\"", error);

        var noPackage = run.PathOf("nopackage.json");
        File.WriteAllText(noPackage, """{"config": {"action": "export", "eaProjectPath": "m.qea"}}""");
        // A missing eaPackage key fails while the config is read, with InvalidDataException. An
        // empty list gets past that and fails with ArgumentException instead.
        Assert.StartsWith("Bad config", Assert.Throws<InvalidDataException>(() => new ProgramOptions(new[] { noPackage })).Message);

        File.WriteAllText(noPackage, """{"config": {"action": "export", "eaProjectPath": "m.qea", "eaPackage": []}}""");
        Assert.Equal("Package needs to be specified", Assert.Throws<ArgumentException>(() => new ProgramOptions(new[] { noPackage })).Message);
        // ea-select with nothing after it and an unknown switch both throw from the constructor;
        // through Run, such errors come out as exit code 1.
        Assert.Equal("URL needs to be specified", Assert.Throws<ArgumentException>(() => new ProgramOptions(new[] { "ea-select" })).Message);
        Assert.Equal("Bad mode", Assert.Throws<ArgumentException>(() => new ProgramOptions(new[] { "-v" })).Message);
    }
}
