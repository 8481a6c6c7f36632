/*
 * Checks that the built Installer.exe embeds every element name and string id its source uses.
 * Names come from the Find<T>, Click and Visible calls and from the quoted names on the first
 * "string name =" line. Each must be an x:Name in Installer.xaml, and the element type must match
 * unless the lookup asks only for UIElement or DependencyObject. Every distinct Caltetix id must
 * have exactly one non-blank string for each of the three languages.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void ResourcesHoldEveryElementAndStringTheWindowLooksUp()
    {
        string source = File.ReadAllText(Path.Combine(Tool.Out, "../Installer/src/Installer.cs"));
        Assembly installer = Assembly.LoadFile(Path.Combine(Tool.Out, "Installer.exe"));
        XDocument markup = XDocument.Load(installer.GetManifestResourceStream("Installer.xaml"));
        XDocument strings = XDocument.Load(installer.GetManifestResourceStream("Installer.strings"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // ToDictionary throws on a repeated x:Name, so a duplicate fails the test.
        var named = markup.Descendants().Where(element => element.Attribute(x + "Name") != null)
            .ToDictionary(element => (string)element.Attribute(x + "Name"), element => element.Name.LocalName);
        // Keeps the last segment of a qualified type, so System.Windows.Controls.Button compares
        // with the XAML element name Button.
        var lookups = Regex.Matches(source, @"Find<([\w.]+)>\(""(\w+)""\)").Select(match => (Type: match.Groups[1].Value.Split('.').Last(), Name: match.Groups[2].Value))
            .Concat(Regex.Matches(source, @"Click\(""(\w+)""").Select(match => (Type: "Button", Name: match.Groups[1].Value)))
            .Concat(Regex.Matches(source, @"Visible\(""(\w+)""").Select(match => (Type: "UIElement", Name: match.Groups[1].Value)))
            .Concat(Regex.Matches(Regex.Match(source, "string name = .*").Value, @"""(\w+)""").Select(match => (Type: "UIElement", Name: match.Groups[1].Value)));
        foreach (var lookup in lookups)
        {
            Assert.True(named.ContainsKey(lookup.Name), lookup.Name);
            if (lookup.Type != "UIElement" && lookup.Type != "DependencyObject") Assert.Equal(lookup.Type, named[lookup.Name]);
        }
        var ids = Regex.Matches(source, @"""(Caltetix\w+)""").Select(match => match.Groups[1].Value).Distinct().ToList();
        // Adding or removing an id in the source means changing this count.
        Assert.Equal(24, ids.Count);
        foreach (string language in new[] { "2052", "1028", "1033" })
            foreach (string id in ids)
                Assert.Single(strings.Root.Elements("string"), element => (string)element.Attribute("id") == id && (string)element.Attribute("language") == language && element.Value.Trim().Length > 0);
    }
}
