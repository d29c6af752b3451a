using Xunit;

// The tests share process-wide state of the program (ElledexModule.CS, XafTypesInfo, GlobalConfig,
// the in-memory store), so test classes run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
