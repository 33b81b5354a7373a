// ProgramOptions.Self is static, so tests that set it must not run in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
