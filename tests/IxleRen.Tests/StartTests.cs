/*
 * Checks that the window named by StartupUri in App.xaml is present as compiled BAML in the
 * assembly's WPF resources, at the path WPF resolves relative to App.xaml's own folder.
 */
using System.Collections;
using System.Resources;
using System.Xml.Linq;
using IxleRen.Models;
using Xunit;

namespace IxleRen.Tests;

public class StartTests
{
    [Fact]
    public void The_window_that_App_xaml_starts_is_compiled_where_WPF_resolves_its_StartupUri()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "IxleRen.slnx"))) root = root.Parent!;
        var startupUri = XDocument.Load(Path.Combine(root.FullName, "IxleRen", "src", "App.xaml")).Root!.Attribute("StartupUri")!.Value;

        using var resources = typeof(AppSettings).Assembly.GetManifestResourceStream("G-Score for PC.g.resources")!;
        var names = new ResourceReader(resources).Cast<DictionaryEntry>().Select(e => (string)e.Key).ToList();

        // App.xaml compiles to src/app.baml, and WPF resolves the relative StartupUri against that folder.
        Assert.Contains("src/app.baml", names);
        // Resource keys are lowercase, so a StartupUri of Views/Main.xaml must appear as
        // src/views/main.baml.
        Assert.Contains(Path.ChangeExtension("src/" + startupUri, ".baml").ToLowerInvariant(), names);
    }
}
