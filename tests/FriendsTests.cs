/*
 * Runs SteamFriendsBridge.exe on a fresh state file per test and checks its one-line JSON replies,
 * its exit codes and the records it appends to that file. Every run passes the dll path and "570"
 * first, then the test's own arguments, which select list, send or listen. Expectations rest on
 * the contacts Tool.State writes: Alice online with an image, Bob offline without one, and
 * Stranger, who is never listed and is refused as a target.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

public class FriendsTests
{
    /// <summary>
    /// Prepends the fixed arguments to the test's own arguments with Concat.
    /// </summary>
    static (string Output, int Exit) Run(string state, string input, params string[] args)
    {
        return Tool.Run(state, "SteamFriendsBridge.exe", input, new[] { Tool.Dll, "570" }.Concat(args).ToArray());
    }

    /// <summary>
    /// Builds the exact JSON text for one friend, keys in the tool's order, since the tests compare
    /// whole strings; persona and name both take the given name, and the status text follows the
    /// online flag.
    /// </summary>
    static string Entry(string id, string name, bool online, bool avatar)
    {
        return "{\"steamId\":\"" + id + "\",\"persona\":\"" + name + "\",\"name\":\"" + name + "\",\"online\":" + (online ? "true" : "false")
            + ",\"status\":\"" + (online ? "在线" : "离线") + "\",\"avatarCached\":" + (avatar ? "true" : "false") + ",\"game\":\"\",\"statusSource\":\"steamworks\"}";
    }

    [Fact]
    public void ListsImmediateFriendsWithStatus()
    {
        // Null input writes nothing to stdin.
        var result = Run(Tool.State(""), null);
        // The whole reply must match: Alice before Bob, and avatarCached false because no folder
        // was given.
        Assert.Equal("{\"ok\":true,\"source\":\"steamworks\",\"statusReliable\":true,\"friends\":["
            + Entry(Tool.Alice, "Alice Li", true, false) + "," + Entry(Tool.Bob, "Bob", false, false) + "]}\n", result.Output);
        Assert.Equal(0, result.Exit);
    }

    [Fact]
    public void ListWithAFolderSavesEachAvatarAsPng()
    {
        // The folder sits beside this test's state file, so each run starts with an empty one.
        string folder = Path.Combine(Path.GetDirectoryName(Tool.State("")), "avatars");
        var result = Run(Tool.State(""), null, folder);
        Assert.Contains(Entry(Tool.Alice, "Alice Li", true, true) + "," + Entry(Tool.Bob, "Bob", false, false), result.Output);
        // Only Alice gets a file because Bob's contact line has "-" where Alice's has the image
        // spec 4x3:ff8800ff.
        Assert.Equal(new[] { Tool.Alice + ".png" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        byte[] png = File.ReadAllBytes(Path.Combine(folder, Tool.Alice + ".png"));
        // IHDR: width 4, height 3, 8-bit RGBA; the first pixel of the first row reads the same under every PNG filter.
        Assert.Equal(new byte[] { 0, 0, 0, 4, 0, 0, 0, 3, 8, 6 }, png.Skip(16).Take(10));
        // The range ends at png.Length - 5, so index + 3 never runs past the array.
        int data = Enumerable.Range(8, png.Length - 12).First(index => png[index] == 'I' && png[index + 1] == 'D' && png[index + 2] == 'A' && png[index + 3] == 'T');
        var pixels = new MemoryStream();
        // Decompresses starting just after the four IDAT type bytes.
        new ZLibStream(new MemoryStream(png, data + 4, png.Length - data - 4), CompressionMode.Decompress).CopyTo(pixels);
        // Skip(1) drops the row's filter-type byte, leaving the first RGBA pixel from the image
        // spec.
        Assert.Equal(new byte[] { 0xff, 0x88, 0x00, 0xff }, pixels.ToArray().Skip(1).Take(4));
    }

    [Fact]
    public void SendRecordsTheMessageForTheFriend()
    {
        string state = Tool.State("");
        var result = Run(state, "hello\nthere", "--send", Tool.Account, Tool.Alice);
        Assert.Equal("{\"ok\":true,\"sent\":true}\n", result.Output);
        // The newline in the message comes back as the two characters \n, so the record stays on
        // one line.
        Assert.EndsWith("sent " + Tool.Alice + " hello\\nthere\n", File.ReadAllText(state));
        Assert.Equal(0, result.Exit);
    }

    [Fact]
    public void ListenForwardsNewChatFromFriendsOnlyUntilStdinHasALine()
    {
        // The chat line written before listening starts must not be forwarded.
        string state = Tool.State("chat " + Tool.Alice + " before listening\n");
        var process = Tool.Start(state, "SteamFriendsBridge.exe", Tool.Dll, "570", "--listen", Tool.Account, "100");
        // Waiting for this line first means the chat appended next arrives while the tool is
        // already listening.
        Assert.Equal("{\"ok\":true,\"listening\":true}", process.StandardOutput.ReadLine());
        // The Stranger line is dropped and only Alice's is forwarded, with its quotes escaped.
        File.AppendAllText(state, "chat " + Tool.Stranger + " not a friend\nchat " + Tool.Alice + " hi \"you\"\n");
        Assert.Equal("{\"ok\":true,\"message\":\"hi \\\"you\\\"\",\"steamId\":\"" + Tool.Alice + "\"}", process.StandardOutput.ReadLine());
        // A stdin line ends the listener cleanly, with no further output and exit 0.
        var result = Tool.Finish(process, "stop\n");
        Assert.Equal("", result.Output);
        Assert.Equal(0, result.Exit);
    }

    [Fact]
    public void RejectsBadArgumentsAndInvalidMessages()
    {
        var arguments = Run(Tool.State(""), null, "--send", Tool.Account);
        var blank = Run(Tool.State(""), " \n", "--send", Tool.Account, Tool.Alice);
        var tooLong = Run(Tool.State(""), new string('x', 2049), "--send", Tool.Account, Tool.Alice);
        // Missing arguments exit with 2, while invalid messages exit with 1.
        Assert.Equal(("{\"ok\":false,\"error\":\"INVALID_ARGUMENTS\"}\n", 2), arguments);
        Assert.Equal(("{\"ok\":false,\"error\":\"INVALID_MESSAGE\"}\n", 1), blank);
        // Whitespace only and 2049 characters are both rejected with the same reply and exit code.
        Assert.Equal(blank, tooLong);
    }

    [Fact]
    public void SendChecksTheAccountAndTheFriend()
    {
        string state = Tool.State("");
        var account = Run(state, "hi", "--send", Tool.Bob, Tool.Alice);
        var stranger = Run(state, "hi", "--send", Tool.Account, Tool.Stranger);
        // Bob is not the signed-in account in the state file.
        Assert.Equal("{\"ok\":false,\"error\":\"STEAM_ACCOUNT_CHANGED\"}\n", account.Output);
        Assert.Equal(("{\"ok\":false,\"error\":\"STEAM_FRIEND_NOT_FOUND\"}\n", 1), stranger);
        // Neither refused send may append a sent record to the shared state file.
        Assert.DoesNotContain("sent ", File.ReadAllText(state));
    }
}
