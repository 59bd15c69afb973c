// The tests share one data root (AppDataPaths), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
