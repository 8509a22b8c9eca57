using Xunit;

// The tests share the program folder (topo.db, cache, incoming_data) and the fixed ports 45001/45002.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
