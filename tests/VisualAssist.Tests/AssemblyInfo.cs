// The parts under test keep process-wide state (PluginUtils' host proxy, the registry, the IPC servers): one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
