/*
 * Checks that the page built by Bridge.LoadPage has its CSS and script placeholders filled, and
 * that every command name found in the C# sources appears quoted in it.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace DortaNex.Tests;

public class UiTests
{
    [Fact]
    public void PageAssemblesAndReachesEveryCommand()
    {
        var page = Bridge.LoadPage();
        Assert.DoesNotContain("/*__CSS__*/", page);
        Assert.DoesNotContain("/*__JS__*/", page);
        Assert.Matches(@"<style>[^<]*background:#0b0d12", page);
        Assert.Matches(@"<script>const LOGO='[^']*';\n", page);
        Assert.Contains("function call(cmd", page);
        Assert.Contains("W.postMessage({id,cmd,args})", page);

        // Command names: Bridge's Free and Locked sets, its case labels and cmd== checks (lic.*), and Program's win.*.
        string Src(string f) => File.ReadAllText(Path.Combine(TestEnv.Repo, "src", f));
        var bridge = Src("Bridge.cs");
        // Names come from the Free and Locked sets in Bridge.cs, plus case labels and cmd==
        // comparisons in Bridge.cs and Program.cs; the regexes depend on that exact source
        // spelling.
        var names = Regex.Matches(bridge, @"HashSet<string> (?:Free|Locked)=new\(\) \{([^}]*)\}")
            .SelectMany(m => Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\""))
            .Concat(Regex.Matches(bridge + Src("Program.cs"), "(?:case |cmd ?== ?)\"([^\"]+)\""))
            .Select(m => m.Groups[1].Value).ToHashSet();
        // Guards against the extraction regexes silently matching nothing.
        Assert.Superset(new HashSet<string> { "app.init", "tweaks.undo", "lic.remove", "win.close" }, names);
        // Joining the unmatched names makes a failure list exactly the commands the page never
        // calls.
        Assert.Equal("", string.Join(" ", names.Where(n => !page.Contains("'" + n + "'"))));
    }
}
