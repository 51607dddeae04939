// Every test shares the data folder beside the test binaries, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
