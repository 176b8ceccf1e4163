// Job 10: the check modes as processes, as the README runs them: the built player on the private display :99 with
// the key helper (one at a time, since they press real X keys); each test reads the check's JSON report and exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

/// <summary>
/// The built player runs as a separate process on the display :99, and each test reads the JSON
/// report it writes.
/// </summary>
public class CheckModeTests {
	/// <summary>
	/// Each run gets its own temporary output directory, deleted even when the run or an assertion
	/// throws.
	/// </summary>
	static (int code, bool success, string error, string[] checks) Check (string report, params string[] args) {
		string output = Directory.CreateTempSubdirectory ("zhuangzi-check-").FullName;
		try { return Run (output, report, args); } finally { Directory.Delete (output, true); }
	}

	static (int code, bool success, string error, string[] checks) Run (string output, string report, string[] args) {
		var root = new DirectoryInfo (AppContext.BaseDirectory);
		while (!File.Exists (Path.Combine (root.FullName, "Zhuangzi.csproj"))) root = root.Parent;
		var bin = new DirectoryInfo (Path.TrimEndingDirectorySeparator (AppContext.BaseDirectory)); // tests/bin/<configuration>/<framework>
		var info = new ProcessStartInfo ("dotnet") { WorkingDirectory = root.FullName, RedirectStandardOutput = true, RedirectStandardError = true };
		// The player is looked up under the same configuration and framework folder names as the
		// test build, the last two parts of the test's base directory.
		info.ArgumentList.Add (Path.Combine (root.FullName, "stubs/Player/bin", bin.Parent.Name, bin.Name, "Player.dll"));
		foreach (string a in args.Concat (new[] { "-dreamOutput", output, "-chapterXKeyHelper", "tools/xkeys.py" })) info.ArgumentList.Add (a);
		info.Environment["DISPLAY"] = ":99";
		// Pointing XDG_CONFIG_HOME at the output directory keeps config the player writes there
		// inside this run.
		info.Environment["XDG_CONFIG_HOME"] = output;
		// The display lock is held for the whole run, from start to the report read.
		using var display = Lock ();
		using (var player = Process.Start (info)) {
			// Output is read asynchronously and discarded so a full pipe cannot stall the player.
			player.OutputDataReceived += delegate { }; // the printed screens are drained, not kept
			player.ErrorDataReceived += delegate { };
			player.BeginOutputReadLine ();
			player.BeginErrorReadLine ();
			// After three minutes the whole process tree is killed and the test fails.
			if (!player.WaitForExit (TimeSpan.FromMinutes (3))) { player.Kill (true); Assert.Fail ("The check did not quit"); }
			// The untimed WaitForExit also waits for the redirected output to be drained.
			player.WaitForExit ();
			var json = JsonDocument.Parse (File.ReadAllText (Path.Combine (output, report))).RootElement;
			Assert.Equal ("LinuxPlayer", json.GetProperty ("platform").GetString ());
			return (player.ExitCode, json.GetProperty ("success").GetBoolean (), json.GetProperty ("error").GetString (),
				json.GetProperty ("checks").EnumerateArray ().Select (c => c.GetString ()).ToArray ());
		}
	}

	/// <summary>Holds :99 against another test run on this machine (its keys would reach this player).</summary>
	static FileStream Lock () {
		// FileShare.None makes a second open fail with IOException while another run holds the
		// file; retries come every 250 ms, and after five minutes the filter lets the exception
		// escape.
		for (var waited = Stopwatch.StartNew (); ; Thread.Sleep (250))
			try { return new FileStream (Path.Combine (Path.GetTempPath (), "zhuangzi-display-99.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
			catch (IOException) when (waited.Elapsed < TimeSpan.FromMinutes (5)) { }
	}

	[Fact]
	public void PhysicsCheckPassesAllItsStages () {
		var r = Check ("physics-check.json", "-physicsCheck");
		Assert.True (r.success, r.error);
		Assert.Equal ((0, ""), (r.code, r.error));
		// A passing physics check reports eight named checks.
		Assert.Equal (8, r.checks.Length);
	}

	[Fact]
	public void ChapterCheckPlaysDingToBothEndingsAndReturnsToTheDream () {
		// An unknown chapter name fails before any check: exit code 1 and an empty list.
		var unknown = Check ("chapter-check.json", "-chapterCheck", "-chapterStart", "nosuch");
		Assert.Equal ((1, false), (unknown.code, unknown.success));
		Assert.Contains ("Unknown targeted chapter [test 0, chapter -1,", unknown.error);
		Assert.Empty (unknown.checks);
		var r = Check ("chapter-check.json", "-chapterCheck", "-chapterStart", "ding");
		Assert.True (r.success, r.error);
		Assert.Equal ((0, ""), (r.code, r.error));
		Assert.Contains (r.checks, c => c.StartsWith ("Knife stops in solid wood"));
		Assert.Contains ("Wooden ox separates through three physical seam traces and has two remembered endings", r.checks);
		// The last check recorded is the return through the hub to the dream.
		Assert.StartsWith ("Chapter hub returns to the preserved Dream of the Butterfly", r.checks.Last ());
	}

	[Fact]
	public void DreamCheckStopsAtItsFirstArtCheckOnThePlaceholderScholar () {
		// The dream check stops at its first failure, with exit code 1 and no checks passed.
		var r = Check ("dream-check.json", "-dreamCheck");
		Assert.Equal (1, r.code);
		Assert.False (r.success);
		Assert.StartsWith ("Detailed scholar missing [stage 0,", r.error);
		Assert.Empty (r.checks);
	}

	[Fact]
	public void DreamVisualCheckRetakesTheScreenshotsOfAnEarlierRun () {
		// A file with the screenshot's name but text content stands where an earlier run's image
		// would be.
		string output = Directory.CreateTempSubdirectory ("zhuangzi-check-").FullName, image = Path.Combine (output, "01-flower-and-butterfly.png");
		try {
			File.WriteAllText (image, "an earlier run");
			var r = Run (output, "dream-check.json", new[] { "-dreamCheck", "-dreamVisualCheck" });
			Assert.True (r.success, r.error);
			Assert.Equal (0, r.code);
			// The first four bytes match the PNG signature, so the file was written again.
			Assert.Equal (new byte[] { 0x89, (byte) 'P', (byte) 'N', (byte) 'G' }, File.ReadAllBytes (image)[..4]); // a new PNG
		} finally { Directory.Delete (output, true); }
	}
}
