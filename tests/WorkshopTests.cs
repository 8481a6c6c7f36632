/*
 * Runs SteamWorkshop.exe in its status, query and prepare modes against a state file holding one
 * Workshop item, and checks the JSON lines and exit codes. Run passes the dll path, the account,
 * the item id, the mode, a timeout and "50", in that order. Most tests fill the Item template,
 * whose first placeholder is reported as the item state and whose second, set to 1, makes the
 * download fail. Failures are single error lines with exit code 1.
 */
using System.IO;
using Xunit;

public class WorkshopTests
{
    /// <summary>
    /// The 570, 1700000000 and 3000000 fields come back as appId, updated and the size or total.
    /// </summary>
    const string Item = "item 3000000001 570 0 0 1700000000 3000000 {0} {1}\n";

    static (string Output, int Exit) Run(string state, string item, string mode, string timeout = "20000")
    {
        // Only PrepareTimesOut shortens the timeout from 20000 to 1000.
        return Tool.Run(state, "SteamWorkshop.exe", null, Tool.Dll, Tool.Account, item, mode, timeout, "50");
    }

    [Fact]
    public void StatusReportsTheItemStateBits()
    {
        var result = Run(Tool.State(string.Format(Item, 5, 0)), "3000000001", "status");
        // The state number comes back unchanged, after the NEC_UGC prefix.
        Assert.Equal("NEC_UGC {\"type\":\"status\",\"state\":5}\n", result.Output);
        Assert.Equal(0, result.Exit);
    }

    [Fact]
    public void QueryReportsAppStateAndUpdateTime()
    {
        var result = Run(Tool.State(string.Format(Item, 1, 0)), "3000000001", "query");
        Assert.Contains("{\"type\":\"query\",\"itemId\":\"3000000001\",\"appId\":570,\"installed\":false,\"state\":1,\"updated\":1700000000}", result.Output);
        Assert.Equal(0, result.Exit);
    }

    [Fact]
    public void PrepareSubscribesDownloadsAndInstalls()
    {
        string state = Tool.State(string.Format(Item, 0, 0));
        var result = Run(state, "3000000001", "prepare");
        // Prepare must create the item folder under workshop/<id> beside the state file.
        string folder = Path.Combine(Path.GetDirectoryName(state), "workshop", "3000000001");
        Assert.Contains("{\"type\":\"subscribing\"}", result.Output);
        Assert.Contains("{\"type\":\"downloading\",\"current\":\"0\",\"total\":\"3000000\"}", result.Output);
        // Sizes are quoted strings, and the installed state is 5.
        Assert.EndsWith("{\"type\":\"installed\",\"state\":5,\"size\":\"3000000\",\"folder\":\"" + folder + "\"}\n", result.Output);
        Assert.True(Directory.Exists(folder));
        Assert.Equal(0, result.Exit);
    }

    [Fact]
    public void PrepareEndsWhenALineArrivesOnStdin()
    {
        // The very large size keeps the download running until the stop line arrives.
        var process = Tool.Start(Tool.State("item 3000000001 570 0 0 1700000000 100000000000 0 0\n"), "SteamWorkshop.exe",
            Tool.Dll, Tool.Account, "3000000001", "prepare", "20000", "50");
        // Waiting for a progress line makes the cancel land in the middle of a download.
        Tool.WaitFor(process, "\"current\"");
        var result = Tool.Finish(process, "stop\n");
        Assert.EndsWith("{\"type\":\"error\",\"error\":\"cancelled\"}\n", result.Output);
        Assert.Equal(1, result.Exit);
    }

    [Fact]
    public void BadArgumentsAreAnInvalidRequest()
    {
        var none = Tool.Run(Tool.State(""), "SteamWorkshop.exe", null);
        // A relative dll path gets the same reply and exit code as no arguments at all.
        var relative = Tool.Run(Tool.State(""), "SteamWorkshop.exe", null, "steam_api64.dll", Tool.Account, "1", "status", "20000", "50");
        Assert.Equal("NEC_UGC {\"type\":\"error\",\"error\":\"invalid_request\"}\n", none.Output);
        Assert.Equal(none, relative);
        Assert.Equal(1, none.Exit);
    }

    [Fact]
    public void SessionCheckStopsOnAnotherAccountOrOffline()
    {
        var other = Tool.Run(Tool.State(""), "SteamWorkshop.exe", null, Tool.Dll, Tool.Alice, "3000000001", "status", "20000", "50");
        // Alice is not the signed-in account, and online 0 marks Steam offline.
        var offline = Run(Tool.State("", online: "0"), "3000000001", "status");
        Assert.Contains("\"error\":\"account_changed\"", other.Output);
        Assert.Contains("\"error\":\"steam_offline\"", offline.Output);
        Assert.Equal(1, other.Exit);
    }

    [Fact]
    public void QueryFailsForAnUnknownItemOrAnotherApp()
    {
        // The only item is listed under app 730, so one query asks for an id that is absent and
        // the other for that item.
        string state = Tool.State("item 3000000002 730 0 0 1700000000 3000000 0 0\n");
        Assert.Contains("\"error\":\"query_failed\"", Run(state, "3000000009", "query").Output);
        Assert.Contains("\"error\":\"query_failed\"", Run(state, "3000000002", "query").Output);
    }

    [Fact]
    public void PrepareReportsAFailedDownload()
    {
        var result = Run(Tool.State(string.Format(Item, 0, 1)), "3000000001", "prepare");
        Assert.EndsWith("{\"type\":\"error\",\"error\":\"download_failed\"}\n", result.Output);
        Assert.Equal(1, result.Exit);
    }

    [Fact]
    public void PrepareTimesOut()
    {
        // A 1000 timeout against a download that cannot finish gives the timeout error.
        var result = Run(Tool.State("item 3000000001 570 0 0 1700000000 100000000000 0 0\n"), "3000000001", "prepare", "1000");
        Assert.EndsWith("{\"type\":\"error\",\"error\":\"timeout\"}\n", result.Output);
    }
}
