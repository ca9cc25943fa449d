using Xunit;

// The plugin keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
