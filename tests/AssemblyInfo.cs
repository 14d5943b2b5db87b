using Xunit;

// Several tests change process-wide state (environment, AppDomain data, the exe's configuration).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
