/*
 * Turns the command-line arguments into the settings every mode reads. A first argument of
 * ea-select or emf picks a command, and -i, -o, -v and --version are options. Any other argument
 * not starting with a dash names a JSON task file whose "config" object sets the mode, EA project
 * path, packages, attributes, tagged values and excluded element types. After all arguments are
 * read, the constructor derives eaPath and checks that the mode has what it needs, throwing
 * ArgumentException otherwise. SentrySetup later copies the user, versions and mode into the
 * Sentry scope.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace easync
{

public class ProgramOptions
{
    public enum Mode
    {
        Invalid,
        ExportReq,
        ImportArch,
        ImportResult,
        EASelect,
        EmfConvert,
        Version
    }

    public bool taskMode;
    public Mode mode;
    public string inputPath = "";
    public string outputPath = "";
    /// <summary>
    /// Path of the EA project: the output path for export and import-result, the input path for
    /// import.
    /// </summary>
    public string eaPath = "";
    public bool verbose;
    public bool drawBitBlt;
    public JsonObject user;
    public List<string> packagePath = new List<string>();
    public string rvVersion;
    /// <summary>
    /// Holds the ea-select URL, or the task file path once a task file is read.
    /// </summary>
    public string standalone = "";
    public List<string> eaAttributes = new List<string>();
    public Dictionary<string, string> eaTaggedValues = new Dictionary<string, string>();
    public List<string> excludedElemTypes = new List<string>();

    public ProgramOptions( string[] args )
    {
        // With no arguments the usage text is printed and an ArgumentException with an empty
        // message ends the run.
        if( args.Length < 1 )
        {
            Console.Write(GetUsage());
            throw new ArgumentException("");
        }

        // Defaults come first so that an excludedTypes list in the task file can replace them.
        SetDefaults();

        taskMode = false;
        mode     = Mode.Invalid;
        standalone = "";

        for( var i = 0; i < args.Length; i++ )
        {
            var arg = args[i];
            // Commands are recognised only in the first position, and ea-select takes the next
            // argument, if any, as its URL; any other first argument falls through to the option
            // checks.
            if (i == 0)
            {
                if (arg == "ea-select")
                {
                    mode = Mode.EASelect;
                    if (i + 1 >= args.Length)
                        continue;
                    standalone = args[++i];
                    continue;
                }
                else if (arg == "emf")
                {
                    mode = Mode.EmfConvert;
                    continue;
                }
            }

            if (arg == "-i")
            {
                // -i and -o take the next argument as their value, so one given last has no value
                // and the index lookup throws.
                inputPath = args[++i];
            }
            else if (arg == "-o")
            {
                outputPath = args[++i];
            }
            else if (arg == "-v")
            {
                verbose = true;
            }
            else if (arg == "--version")
            {
                // Mode-setting arguments are read in order and the last wins, e.g. "task.json
                // --version" ends in Version and skips the path checks.
                mode = Mode.Version;
            }
            else if(!arg.StartsWith("-"))
            {
                // A non-option argument is loaded as the task file; the task file sets the mode.
                standalone = arg;
                taskMode = true;
                if (!File.Exists(standalone))
                {
                    throw new ArgumentException("Can't read " + standalone);
                }
                // standalone is assigned before parsing because the task file itself becomes
                // inputPath for export and import-result.
                ParseConfig(standalone);
            }
        }

        if (mode == Mode.Invalid)
        {
            throw new ArgumentException("Bad mode");
        }

        // Recomputed here so that -i or -o given after the task file also move eaPath, e.g.
        // "task.json -o other.eapx" in export mode targets other.eapx.
        if (mode == Mode.ExportReq || mode == Mode.ImportResult)
        {
            eaPath = outputPath;
        }
        else if (mode == Mode.ImportArch)
        {
            eaPath = inputPath;
        }

        // Task modes need an existing input file, a non-empty output path and at least one
        // package; EmfConvert and Version are not checked.
        if (mode == Mode.ExportReq || mode == Mode.ImportArch || mode == Mode.ImportResult)
        {
            if (!File.Exists(inputPath))
            {
                throw new ArgumentException(string.Format("Can't read input file '{0}'", inputPath));
            }
            if (outputPath == "")
            {
                throw new ArgumentException("Can't write to the output file");
            }
            if (packagePath.Count == 0)
            {
                throw new ArgumentException("Package needs to be specified");
            }
        }
        else if( mode == Mode.EASelect && standalone == "" )
        {
            throw new ArgumentException("URL needs to be specified");
        }

        if(verbose)
        {
            // Writes the quoted command line, e.g. easync "a" "b c", and the working directory to
            // a new temporary file whose path is not kept.
            using (StreamWriter outputFile = File.CreateText(Path.GetTempFileName()))
            {
                outputFile.WriteLine("easync \"{0}\"", String.Join("\" \"", args));
                outputFile.WriteLine("PWD={0}", Path.GetFullPath("."));
            }
        }
    }

    public void SentrySetup( long eaVer, string eaRepo )
    {
        // A missing guid or email makes the indexer return null so ToString throws; company is
        // tagged only when present and non-empty.
        Sentry.SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("EA.version", eaVer.ToString());
            scope.SetTag("EA.repositoryType", eaRepo);
            if( user != null )
            {
                Sentry.SentryUser sentryUser = new Sentry.SentryUser
                {
                    Id = user["guid"].ToString(),
                    Email = user["email"].ToString()
                };
                if(user["company"] != null && user["company"].ToString() != "")
                    scope.SetTag("company", user["company"].ToString());
                scope.User = sentryUser;
            }
            if(rvVersion != null)
                scope.SetTag("ReqView.version", rvVersion);
            scope.SetTag("operation", mode.ToString());
        });
    }

    void SetDefaults()
    {
        excludedElemTypes = new List<string>{"Text", "Note", "Boundary"};
    }

    /// <summary>
    /// Reads the task file skipping comments and allowing trailing commas, acting only on the root
    /// object's config, user and rvVersion properties. JsonNode.Parse consumes the whole value of
    /// the property the reader stands on, and deeper property values are skipped.
    /// </summary>
    void ParseConfig(string path)
    {
        var bytes = System.IO.File.ReadAllBytes(path);
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                if (reader.CurrentDepth == 1)
                {
                    if (reader.ValueTextEquals("config"))
                        ParseConfig(JsonNode.Parse(ref reader, null).AsObject());
                    else if (reader.ValueTextEquals("user"))
                    {
                        user = JsonNode.Parse(ref reader, null).AsObject();
                    }
                    else if (reader.ValueTextEquals("rvVersion"))
                    {
                        rvVersion = JsonNode.Parse(ref reader).ToString();
                    }
                }
                else
                {
                    reader.Skip();
                }
            }
        }
    }

    /// <summary>
    /// Any failure, such as an unknown action, a missing eaProjectPath or eaPackage, or a duplicate
    /// tagged value name, is rethrown as InvalidDataException prefixed with "Bad config: ".
    /// </summary>
    void ParseConfig(JsonObject jobj)
    {
        try
        {
            string action = jobj["action"].ToString();
            if (action == "export")
                mode = Mode.ExportReq;
            else if (action == "import")
                mode = Mode.ImportArch;
            else if (action == "import-result")
                mode = Mode.ImportResult;
            else
                throw new ArgumentException(string.Format("unsupported action \"{0}\"", action));

            if (mode == Mode.ExportReq || mode == Mode.ImportResult)
            {
                inputPath = standalone;
                outputPath = eaPath = jobj["eaProjectPath"].ToString();
            }
            else if (mode == Mode.ImportArch)
            {
                inputPath = eaPath = jobj["eaProjectPath"].ToString();
                // For import the result file sits beside the task file, e.g. C:/t/task.json gives
                // C:/t/task.out.json.
                outputPath = Path.ChangeExtension(standalone, "out.json");
            }

            JsonArray packageArray = ( jobj["eaPackage"] as JsonArray );
            // Package names are appended in array order; the list is not cleared first.
            packagePath.AddRange( packageArray.GetValues<string>() );

            eaAttributes.Clear();
            JsonArray attrsArray = jobj["eaAttributes"] as JsonArray;
            if (attrsArray != null)
            {
                foreach (var attr in attrsArray)
                {
                    eaAttributes.Add(attr.ToString());
                }
            }

            eaTaggedValues.Clear();
            JsonArray tvsArray = jobj["eaTaggedValues"] as JsonArray;
            if (tvsArray != null)
            {
                foreach (var attr in tvsArray)
                {
                    // Dictionary.Add throws on a repeated name, so a name listed both here and in
                    // taggedValueTypes fails the whole config.
                    eaTaggedValues.Add(attr.ToString(), "");
                }
            }
            JsonObject tvTypesObject = jobj["taggedValueTypes"] as JsonObject;
            if(tvTypesObject != null)
            {
                foreach (var attr in tvTypesObject)
                {
                    eaTaggedValues.Add(attr.Key, attr.Value.ToString());
                }
            }

            JsonArray exclArray = jobj["excludedTypes"] as JsonArray;
            if (exclArray != null)
            {
                // Defaults are replaced only when excludedTypes is present; an empty array leaves
                // nothing excluded.
                excludedElemTypes.Clear();
                excludedElemTypes.AddRange(exclArray.GetValues<string>());
            }
        }
        catch( Exception exc )
        {
            throw new InvalidDataException("Bad config: " + exc.Message);
        }
    }
    string GetUsage()
    {
        return "usage: easync <path/to/task.json> | <command> { [<options>] }" +
            "\n" +
            "\nSupported task actions:" +
            "\n   export, import, import-result" +
            "\n   (see https://gitlab.intranet.example/ReqView/webapp/-/wikis/integrations/Enterprise-Architect)" +
            "\n" +
            "\nSupported commands:" +
            "\n   ea-select     select EA element from URL (e.g. \"c:/moje.eapx#{guid}\")" +
            "\n" +
            "\nSupported command options:" +
            "\n   -i            input path (*.emf)" +
            "\n   -o            output path (*.svg)" +
            "\n   -v            verbose logging" +
            "\n   --version     prints easync version and exits" +
            "\n";
    }

    /// <summary>
    /// Set by Main before any mode runs.
    /// </summary>
    static public ProgramOptions Self;
}
} // namespace
