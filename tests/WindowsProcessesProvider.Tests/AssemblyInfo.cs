using Xunit;

// The tests share the temp folder's snapshot, the environment and the providers' static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
