using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace GarteTia.Tests;

/// <summary>Chrome's part: lays out an install with stubs/install.sh and talks frames to the host.</summary>
internal static class Host {
  public const string Origin = "chrome-extension://YOUR_CHROME_EXTENSION_ID/";
  private static readonly object InstallLock = new();
  private static readonly string Repository = FindRepository(AppContext.BaseDirectory);

  private static string FindRepository(string folder) =>
    File.Exists(Path.Combine(folder, "stubs", "install.sh")) ? folder : FindRepository(Path.GetDirectoryName(folder)!);

  /// <summary>One install at a time, so that only the first one builds the host.</summary>
  public static string Install() {
    var root = Path.Combine(Path.GetTempPath(), "gartetia-" + Guid.NewGuid().ToString("N"));
    lock (InstallLock) {
      using var install = Process.Start("bash", new[] { Path.Combine(Repository, "stubs", "install.sh"), root })!;
      install.WaitForExit();
      if (install.ExitCode != 0) throw new InvalidOperationException("stubs/install.sh failed");
    }
    return root;
  }

  public static List<string> Run(string root, string? origin, params string[] messages) {
    var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
    start.ArgumentList.Add(Path.Combine(root, "bin", "GarteTia.exe"));
    if (origin != null) start.ArgumentList.Add(origin);
    using var host = Process.Start(start)!;
    // A host that hangs is killed after a minute, so that its test fails instead of hanging.
    using var deadline = new Timer(_ => { try { host.Kill(true); } catch { } }, null, 60000, Timeout.Infinite);
    var input = host.StandardInput.BaseStream;
    foreach (var message in messages) {
      var bytes = Encoding.UTF8.GetBytes(message);
      input.Write(BitConverter.GetBytes(bytes.Length));
      input.Write(bytes);
    }
    input.Close();
    var replies = new List<string>();
    var output = host.StandardOutput.BaseStream;
    var length = new byte[4];
    while (output.ReadAtLeast(length, 4, false) == 4) {
      var bytes = new byte[BitConverter.ToInt32(length)];
      output.ReadExactly(bytes);
      replies.Add(Encoding.UTF8.GetString(bytes));
    }
    host.WaitForExit();
    return replies;
  }

  public static string Message(string type, string token, string extensionId = "YOUR_CHROME_EXTENSION_ID") =>
    JsonSerializer.Serialize(new { type, extensionId, extensionVersion = "1.0.0", token });

  /// <summary>The diagnostic file's phase, code and exceptionType, or null when the run left none.</summary>
  public static (string? Phase, string? Code, string? ExceptionType)? Diagnostic(string root) {
    var path = Path.Combine(root, "state", "browser-native-host-diagnostic.json");
    if (!File.Exists(path)) return null;
    var json = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
    return (json.GetProperty("phase").GetString(), json.GetProperty("code").GetString(), json.GetProperty("exceptionType").GetString());
  }
}
