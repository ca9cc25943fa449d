/*
 * Checks that settings, terrain edits, stone and durability come out the same across real example
 * processes. Game wraps one process. Its output handler feeds each line to a queue that Until
 * consumes, so lines skipped while waiting for one pattern are gone for later calls. Both streams
 * are also kept in Log, which goes into failure messages. Start and Server wait for the joined or
 * listening line before a test sends commands. Dispose kills whatever a failed test left running
 * and removes the shared folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WispShovel.Tests;

// The built example run as separate processes on 127.0.0.1: a server (or host) and its clients, driven
// through standard input and read from standard output.
public sealed class MultiplayerTests : IDisposable {
    /// <summary>
    /// Parent of every process's data folder for this test. Clients reuse a name so that a client
    /// started again keeps its character.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "wispshovel-mp-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every process started, so that Dispose can end them all.
    /// </summary>
    private readonly List<Game> games = new();

    private sealed class Game {
        public readonly Process Process;
        public readonly StringBuilder Log = new();
        private readonly BlockingCollection<string> lines = new();

        public Game(string role, string data, int port) {
            // Runs the example assembly next to the test output with dotnet. All three streams are
            // redirected so commands can be typed and output read.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "WispShovel.Example.dll"), "--role", role, "--data", data, "--port", port.ToString() })
                start.ArgumentList.Add(a);
            Process = Process.Start(start);
            // The handlers run on other threads, so Log is locked. A null line marks the end of
            // output and completes the queue, so Until then stops at once instead of waiting out
            // its deadline.
            Process.OutputDataReceived += (_, e) => { if (e.Data == null) lines.CompleteAdding(); else { lock (Log) Log.AppendLine(e.Data); lines.Add(e.Data); } };
            Process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (Log) Log.AppendLine("! " + e.Data); };
            Process.BeginOutputReadLine(); Process.BeginErrorReadLine();
        }

        /// <summary>
        /// Flushes after writing so the process receives the commands at once.
        /// </summary>
        public Game Send(params string[] commands) { foreach (var c in commands) Process.StandardInput.WriteLine(c); Process.StandardInput.Flush(); return this; }

        // Reads on to the first line matching the pattern; fails with what was printed when it does not come.
        public Match Until(string pattern, int seconds = 60) {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The remaining time is clamped at 0 because TryTake rejects negative timeouts other
            // than -1. Lines that do not match are thrown away.
            while (lines.TryTake(out var line, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds))) {
                var m = Regex.Match(line, pattern);
                if (m.Success) return m;
            }
            lock (Log) throw new Xunit.Sdk.XunitException("no line matching '" + pattern + "' in:\n" + Log);
        }
        public Match Do(string command, string pattern, int seconds = 60) => Send(command).Until(pattern, seconds);

        /// <summary>
        /// Waits up to 20 seconds for the process to exit after quit.
        /// </summary>
        public void Quit() { Send("quit"); if (!Process.WaitForExit(20000)) throw new Xunit.Sdk.XunitException("did not quit:\n" + Log); }
    }

    private Game Start(string role, string data, int port = 0) {
        var game = new Game(role, Path.Combine(dir, data), port);
        games.Add(game);
        // Waits at most 30 seconds for the line that shows the client joined or the server is
        // listening.
        game.Until(role == "client" ? @"^joined 127\.0\.0\.1:" : @"^listening on 127\.0\.0\.1:", 30);
        return game;
    }
    /// <summary>
    /// Port 0 lets the process pick a free port, and the real number is read from its listening
    /// line.
    /// </summary>
    private (Game server, int port) Server(string role = "server") {
        var game = new Game(role, Path.Combine(dir, role), 0);
        games.Add(game);
        return (game, int.Parse(game.Until(@"^listening on 127\.0\.0\.1:(\d+)", 30).Groups[1].Value));
    }

    public void Dispose() {
        foreach (var game in games) {
            // Kill(true) ends the whole process tree. An InvalidOperationException from a process
            // already gone is ignored, and so is a failed folder deletion.
            try { if (!game.Process.HasExited) game.Process.Kill(true); game.Process.WaitForExit(5000); } catch (InvalidOperationException) { }
            game.Process.Dispose();
        }
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    [Fact]
    public void JoiningClientTakesTheServersAdminOnlySettingsAndKeepsItsOwn() {
        var (server, port) = Server();
        // Sets the server's admin-only values before the client joins.
        server.Do("set Area.MaxSize 3", "MaxSize = 3");
        server.Do("set General.EnableMistClearing false", "= false");
        server.Do("set General.EnableStoneDrops false", "= false");
        server.Do("set Raise.StoneCost 4", "StoneCost = 4");
        server.Do("set General.EnableMod false", "EnableMod = false");
        var config = Path.Combine(dir, "client", "config", "WispShovel.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // The client's own config is written before it starts and asks for MaxSize 10 and larger
        // sizes.
        File.WriteAllText(config, "[General]\nEnableAreaPreview = false\n[Area]\nCircleRadius = 3\nSquareSize = 6\nMaxSize = 10\n[Visual]\nShowToolHUD = false\n");
        var client = Start("client", "client", port);
        // The admin-only values come from the server and override the client's MaxSize 10. The
        // client's local preferences stay as written.
        Assert.Equal("Area.MaxSize = 3; General.EnableMod = false; General.EnableMistClearing = false; General.EnableStoneDrops = false; Raise.StoneCost = 4",
            client.Do("get Area.MaxSize General.EnableMod General.EnableMistClearing General.EnableStoneDrops Raise.StoneCost", "^Area.MaxSize.*").Value);
        Assert.Equal("Area.CircleRadius = 3; Area.SquareSize = 6; General.EnableAreaPreview = false; Visual.ShowToolHUD = false",
            client.Do("get Area.CircleRadius Area.SquareSize General.EnableAreaPreview Visual.ShowToolHUD", "^Area.CircleRadius.*").Value);
        // Under the server's limit of 3, radius 3 shows as 1.5 and square 6 as 3.0. After
        // quitting, the config still holds CircleRadius = 3, so the clamping is not saved.
        client.Do("show tool", "circle r 1.5, square 3.0");
        client.Do("show", "^mist clearing: off");
        client.Quit();
        Assert.Contains("CircleRadius = 3", File.ReadAllText(config));
        server.Quit();
    }

    /// <summary>
    /// Materials to craft and equip the shovel, plus 10 stone for raising and paving.
    /// </summary>
    private static readonly string[] Kit = { "give Silver 4", "give Iron 3", "give RoundLog 6", "give Demister 1", "give Stone 10", "craft WispShovel", "equip WispShovel" };
    /// <summary>
    /// Invariant culture, so the dot in the printed numbers parses under any locale.
    /// </summary>
    private static float F(Match m, int group) => float.Parse(m.Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture);
    // An attack's report: ground before and after, durability and stone before and after.
    private const string Report = @"ground ([\d.]+) (\w+) -> ([\d.]+) (\w+); durability (\d+) -> (\d+); stone (\d+) -> (\d+)";

    [Fact]
    public void ClientOnADedicatedServerDigsRaisesAndPavesThroughOwnerExecution() {
        var (server, port) = Server();
        var client = Start("client", "client", port).Send(Kit);
        // Waits until the client owns the zone at (0, 3) before acting.
        client.Do("waitfor owner 0 3", "owned here");
        // Dig lowers the ground by 0.5 and costs one durability, 200 to 199. The stone count of 10
        // before the dig shows no stone was spent on the earlier steps.
        var dig = client.Send("select Dig", "aim 0 3").Do("attack", Report);
        Assert.Equal(F(dig, 1) - 0.5f, F(dig, 3), 2);
        Assert.Equal("200 199 10", dig.Groups[5].Value + " " + dig.Groups[6].Value + " " + dig.Groups[7].Value);
        // Raise adds 0.6 and costs one durability and one stone.
        var raise = client.Send("select Raise", "aim 2 4").Do("attack", Report);
        Assert.Equal(F(raise, 1) + 0.6f, F(raise, 3), 2);
        Assert.Equal("199 198", raise.Groups[5].Value + " " + raise.Groups[6].Value);
        Assert.Equal(int.Parse(raise.Groups[7].Value) - 1, int.Parse(raise.Groups[8].Value));
        var pave = client.Send("select Paved", "aim -2 4").Do("attack", Report);
        Assert.Equal("grass paved 198 197", string.Join(" ", pave.Groups[2], pave.Groups[4], pave.Groups[5], pave.Groups[6]));
        // Client and server must print identical heights at all three targets.
        var heights = client.Do("height 0 3 2 4 -2 4", "^height.*").Value;
        Assert.Equal(heights, server.Do("height 0 3 2 4 -2 4", "^height.*").Value);
        // Three edits give revision 3, and the saved terrain matches what is live.
        server.Do("saved 0 3", "terrain of zone at 0 3 revision 3, edits as live");
        // Each of the three actions is journaled once as changed.
        server.Do("journal", "^journal: 3 operation.*: \\w+ changed, \\w+ changed, \\w+ changed$");
        client.Quit(); server.Quit();
    }

    [Fact]
    public void HostsPlayerEditsTerrainAClientOwnsAndGivesItBack() {
        var (host, port) = Server("host");
        var client = Start("client", "client", port);
        // The client moves so that zone 1,0 is owned by it, at revision 0.
        client.Send("goto 70 8").Do("waitfor owner 70 3", "zone 1,0: owned here \\(revision 0\\)");
        host.Send(Kit).Send("goto 66 3");
        // The host's dig lands in the client's zone. The host journals it, and the zone stays
        // owned by the client, now at revision 1. After a short wait the client shows that
        // revision and the same height.
        var dig = host.Send("select Dig", "aim 70 3").Do("attack", Report);
        Assert.Equal(F(dig, 1) - 0.5f, F(dig, 3), 2);
        host.Do("journal", "1 operation.*changed$");
        Assert.Equal("owned by client (revision 1)", host.Do("owner 70 3", "owned by .*").Value);
        client.Do("wait 0.3", "waited");
        client.Do("owner 70 3", "zone 1,0: owned here \\(revision 1\\)");
        Assert.Equal(dig.Groups[3].Value, client.Do("height 70 3", "^height 70 3: ([\\d.]+)").Groups[1].Value);
        client.Quit(); host.Quit();
    }

    [Fact]
    public void RefusalsAcrossPeersAreJournaledUnchangedAndGiveTheStoneBack() {
        var (server, port) = Server();
        server.Do("ward off", "disabled");
        var client = Start("client", "client", port).Send(Kit);
        client.Do("waitfor owner 0 3", "owned here");
        // Within the player's reach (8 from the eyes) but beyond the server's 6.5 from the actor.
        var far = client.Send("select Paved", "aim 0 7").Do("attack", Report);
        // The refused paving leaves grass, durability 200 and stone 10 unchanged, and the server
        // still journals it as unchanged.
        Assert.Equal("grass grass 200 200 10 10", string.Join(" ", far.Groups[2], far.Groups[4], far.Groups[5], far.Groups[6], far.Groups[7], far.Groups[8]));
        server.Do("journal", "1 operation.*unchanged$");
        // Inside the ward while it is off; the server, busy, takes the request only after the client
        // left and the ward's owner turned it on: the retry after joining again is refused.
        client.Send("goto -5 0", "aim -8 0").Do("show tool", "preview green");
        // freeze 6 keeps the server busy, so the request is still waiting when the client quits.
        server.Send("freeze 6");
        // The client shows the request as pending with 1 stone reserved.
        client.Do("attack", "pending Road \\(no answer, 1 stone\\)");
        client.Quit();
        // A 20-second timeout, because the server may still be frozen.
        server.Do("ward on", "enabled", 20);
        client = Start("client", "client", port);
        // On joining again the retried request is refused. Stone and durability return to 10 and
        // 200, and the journal holds two unchanged operations.
        client.Do("waitfor settled", "^settled after");
        client.Do("show tool", "hand: Wisp Shovel 200/200; stone 10; .*nothing pending");
        server.Do("journal", "2 operation.*unchanged, \\w+ unchanged$");
        client.Quit(); server.Quit();
    }

    [Fact]
    public void ClientThatQuitsBeforeTheReplySettlesOnceAfterJoiningAgain() {
        var (host, port) = Server("host");
        var client = Start("client", "client", port).Send(Kit);
        // The height at (2, 4) before the raise.
        var before = F(client.Send("select Raise").Do("height 2 4", "^height 2 4: ([\\d.]+)"), 1);
        // The server applies and journals the raise while the client hangs; the client quits without reading the reply.
        client.Send("aim 2 4", "attack; freeze 3; quit").Until("pending Raise \\(no answer, 1 stone\\)");
        // The client must exit on its own after the quit in its last command.
        Assert.True(client.Process.WaitForExit(20000));
        host.Do("journal", "^journal: 1 operation.*: \\w+ changed$");
        // The host applied the raise exactly once.
        Assert.Equal(before + 0.6f, F(host.Do("height 2 4", "^height 2 4: ([\\d.]+)"), 1), 2);
        client = Start("client", "client", port);
        // After rejoining, the client settles once at durability 199 and stone 9. Six more seconds
        // change nothing, the height rose only once and the journal still holds one operation.
        client.Do("waitfor settled", "^settled after");
        client.Do("show tool", "hand: Wisp Shovel 199/200; stone 9; .*nothing pending");
        client.Do("wait 6", "waited");
        client.Do("show tool", "hand: Wisp Shovel 199/200; stone 9; .*nothing pending");
        Assert.Equal(before + 0.6f, F(client.Do("height 2 4", "^height 2 4: ([\\d.]+)"), 1), 2);
        host.Do("journal", "^journal: 1 operation.*: \\w+ changed$");
        client.Quit(); host.Quit();
    }
}
