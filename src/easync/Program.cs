/*
 * Initialises Sentry error reporting, parses the command line into the shared ProgramOptions.Self
 * and runs the exporter, importer, selector or EMF converter that the mode picks. Any exception,
 * including argument errors raised while parsing, is reported to Sentry and printed to standard
 * error, and the run then returns exit code 1. Otherwise the exit code is 0.
 */
using System;
using EA;

namespace easync
{
class Program
{
    static int Main(string[] args)
    {
        Sentry.SentrySdk.Init(options =>
        {
            // An unset SENTRY_DSN falls back to an empty string rather than null.
            options.Dsn = Environment.GetEnvironmentVariable("SENTRY_DSN") ?? "";
         });

        try
        {
            // The constructor throws on missing or invalid arguments, so Mode.Invalid never
            // reaches the switch.
            ProgramOptions.Self = new ProgramOptions(args);
            switch (ProgramOptions.Self.mode)
            {
                case ProgramOptions.Mode.Version:
                    Console.WriteLine("easync 1.0");
                    break;
                case ProgramOptions.Mode.ExportReq:
                    {
                        var exporter = new DocumentExporter();
                        exporter.Export();
                        break;
                    }
                case ProgramOptions.Mode.ImportArch:
                case ProgramOptions.Mode.ImportResult:
                    {
                        var importer = new DocumentImporter();
                        importer.Import();
                        break;
                    }
                case ProgramOptions.Mode.EASelect:
                    {
                        var selector = new EASelect();
                        selector.Select();
                        break;
                    }
                case ProgramOptions.Mode.EmfConvert:
                    {
                        var converter = new Emf2Svg();
                        converter.ConvertEMF(ProgramOptions.Self.inputPath, ProgramOptions.Self.outputPath);
                        break;
                    }
                default:
                    break;
            }
        }
        catch( Exception exc )
        {
            Sentry.SentrySdk.CaptureException(exc);
            // HResult prints as eight hex digits of its two's-complement value, e.g. -2147024894
            // as 0x80070002.
            Console.Error.WriteLine("{0}:\n{1}\nHResult: 0x{2:X8}", exc.GetType().FullName, exc.Message, exc.HResult);
            return 1;
        }
        return 0;
    }
}

} // easync ns
