// The engine stand-in is global state: tests run one at a time.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
