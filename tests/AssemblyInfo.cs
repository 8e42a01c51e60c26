// The apps hold static state: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
