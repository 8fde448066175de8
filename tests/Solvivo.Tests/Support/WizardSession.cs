using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin.features;
using Xunit;

// A wizard session as the program starts one: the project configuration command on the host's active
// document, run up to its window (which cannot open here)
public static class WizardSession
{
    public static Document Start(RevitHost.Host host, string model)
    {
        Document doc = host.Open(model).Document;
        string message = "";
        // The command is expected to throw FileNotFoundException, or a type derived from it, where
        // its window would open. The test fails if it does not. What it did to doc before that
        // point stays.
        Assert.ThrowsAny<FileNotFoundException>(() =>
            new ProjectConfigurationCommand().Execute(new ExternalCommandData(host.Application), ref message, new ElementSet()));
        return doc;
    }
}
