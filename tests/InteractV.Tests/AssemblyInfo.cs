using Xunit;

// The host stand-in's world and the script's registries are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
