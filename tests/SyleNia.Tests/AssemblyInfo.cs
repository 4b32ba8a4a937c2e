using Xunit;

// The runtime and the stand-ins keep process-wide state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
