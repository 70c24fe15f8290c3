// The host drives one Unity process: its scene, working directory and thread pool are shared, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
