using Xunit;

// The plug-in keeps its state in statics (GlobalData, the Cymevio engine, fixed ports): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
