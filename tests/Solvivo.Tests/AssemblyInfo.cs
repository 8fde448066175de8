using Xunit;

// The plug-in keeps its state in statics (GlobalData, the Cymevio engine, fixed ports): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// No test reaches the fixed vendor address the code names: tests that need the vendor point it at the stand-in server.
static class LocalVendor
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointAtThisMachine() => Run.Command.BaseUrl = "http://127.0.0.1:9";
}
