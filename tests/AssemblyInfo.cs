// Settings are static, and the serial tests keep real timeouts (the BSL waits 200 ms for a sync);
// running the tests one at a time keeps them from sharing settings or starving each other.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
