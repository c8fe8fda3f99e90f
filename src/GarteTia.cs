/*
 * Acts as a browser native-messaging host that checks the caller's origin argument, validates a
 * local install layout, reads one length-prefixed JSON message from standard input and hands it to
 * a Node.js script under the install root. For a "pair" message the child gets the message on its
 * stdin and must print one JSON result within 30 seconds, which is reduced to a small ok/code
 * reply. For "connect" the host becomes a relay that copies length-prefixed frames both ways
 * between browser and child until a side closes. Failures are raised as SafeException carrying a
 * fixed code, and each outcome is also written to a diagnostic file once the state root is known.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class GarteTia {
  private const string ExpectedExtensionId = "YOUR_CHROME_EXTENSION_ID";
  /// <summary>
  /// Caps the first incoming message and the pairing child's output, while relayed frames use the
  /// separate 16384 limit in CopyFrames and WriteFrame.
  /// </summary>
  private const int MaxMessageBytes = 8192;
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  /// <summary>
  /// Opened once so that ReadMessage, which leaves it open, and the later relay read the same
  /// stream in order after the first frame.
  /// </summary>
  private static readonly Stream NativeInput = Console.OpenStandardInput();

  private static void Main(string[] args) {
    // Stays null until the layout is read, and WriteDiagnostic ignores a null target, so origin
    // and layout failures reach only the browser reply.
    string diagnosticPath = null;
    string failureType = null;
    // Updated before each step so the catch blocks can record where a failure happened.
    var phase = "origin";
    try {
      // The first argument must equal the origin string with its trailing slash exactly, compared
      // ordinally, and any further arguments are ignored.
      if (args.Length < 1 || !string.Equals(args[0], "chrome-extension://" + ExpectedExtensionId + "/", StringComparison.Ordinal)) {
        throw new SafeException("BROWSER_NATIVE_ORIGIN_REJECTED");
      }
      phase = "layout";
      var layout = ReadOwnedLayout();
      var installRoot = layout["installRoot"];
      var configRoot = layout["configRoot"];
      var stateRoot = layout["stateRoot"];
      diagnosticPath = Path.Combine(stateRoot, "browser-native-host-diagnostic.json");
      phase = "input";
      // Written before input is read so that a started run leaves a trace even if no later
      // diagnostic replaces it.
      WriteDiagnostic(diagnosticPath, phase, "BROWSER_NATIVE_PAIRING_STARTED", null);
      var message = ReadMessage();
      object rawType;
      if (!message.TryGetValue("type", out rawType) || (Convert.ToString(rawType) != "pair" && Convert.ToString(rawType) != "connect")) throw new SafeException("BROWSER_NATIVE_INPUT_INVALID");
      var connect = Convert.ToString(rawType) == "connect";
      object rawToken;
      object rawExtensionId;
      object rawVersion;
      var token = message.TryGetValue("token", out rawToken) ? Convert.ToString(rawToken) : "";
      var extensionId = message.TryGetValue("extensionId", out rawExtensionId) ? Convert.ToString(rawExtensionId) : "";
      var extensionVersion = message.TryGetValue("extensionVersion", out rawVersion) ? Convert.ToString(rawVersion) : "";
      // Missing fields become "" and so fail here; the token must be 16 to 4096 characters with no
      // surrounding whitespace, NUL, CR or LF, and the version 1 to 64 characters.
      if (!string.Equals(extensionId, ExpectedExtensionId, StringComparison.Ordinal) || string.IsNullOrEmpty(token) || token.Length < 16 || token.Length > 4096 || token.Trim() != token || token.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0 || string.IsNullOrEmpty(extensionVersion) || extensionVersion.Length > 64) throw new SafeException("BROWSER_NATIVE_INPUT_INVALID");
      phase = "runtime";
      var nodePath = Path.Combine(installRoot, "runtime", "node", "node.exe");
      var scriptPath = Path.Combine(installRoot, "runtime", "app", "node_modules", "@melnomex", "windows-installer", "dist", "src", connect ? "browser-native-connection-cli.js" : "browser-native-pairing-cli.js");
      if (!File.Exists(nodePath) || !File.Exists(scriptPath)) throw new SafeException("BROWSER_NATIVE_RUNTIME_UNAVAILABLE");
      // Every path passes through Quote, which rejects embedded quotes and line breaks before they
      // reach the command line.
      var start = new ProcessStartInfo {
        FileName = nodePath,
        Arguments = Quote(scriptPath) + " --install-root " + Quote(installRoot) + " --config-root " + Quote(configRoot) + " --state-root " + Quote(stateRoot),
        WorkingDirectory = installRoot,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      start.EnvironmentVariables["GARTETIA"] = "1";
      if (connect) {
        phase = "connection";
        RunConnection(start, message);
        return;
      }
      phase = "pairing";
      using (var process = Process.Start(start)) {
        if (process == null) throw new SafeException("BROWSER_NATIVE_PAIRING_START_FAILED");
        // The whole validated message, token included, is re-serialized to the child, and closing
        // stdin lets the child see end of input.
        process.StandardInput.Write(Json.Serialize(message));
        process.StandardInput.Close();
        // Both pipes are read while the child runs, so the 30-second limit holds even when the child
        // keeps stdout open or fills stderr. Only stdout is interpreted, and stderr is thrown away.
        var reading = process.StandardOutput.ReadToEndAsync();
        process.ErrorDataReceived += (_, __) => {};
        process.BeginErrorReadLine();
        if (!process.WaitForExit(30000)) {
          try { process.Kill(); } catch {}
          throw new SafeException("BROWSER_NATIVE_PAIRING_TIMEOUT");
        }
        var output = reading.Result;
        // Compares characters rather than bytes, so a 9000-character reply is rejected before
        // parsing.
        if (output.Length > MaxMessageBytes) throw new SafeException("BROWSER_NATIVE_PAIRING_OUTPUT_INVALID");
        Dictionary<string, object> outputMessage;
        try { outputMessage = Json.Deserialize<Dictionary<string, object>>(output.Trim()); }
        catch { throw new SafeException("BROWSER_NATIVE_PAIRING_OUTPUT_INVALID"); }
        object okValue;
        // A nonzero exit, an unparseable or empty reply, a missing "ok" or a false "ok" all count
        // as failure.
        if (process.ExitCode != 0 || outputMessage == null || !outputMessage.TryGetValue("ok", out okValue) || !Convert.ToBoolean(okValue)) {
          object codeValue;
          // The child's own code survives only if IsSafeCode accepts it, otherwise the generic
          // pairing code is sent.
          var code = outputMessage != null && outputMessage.TryGetValue("code", out codeValue) ? Convert.ToString(codeValue) : "BROWSER_NATIVE_PAIRING_FAILED";
          object outputPhase;
          if (outputMessage != null && outputMessage.TryGetValue("phase", out outputPhase)) {
            var safePhase = Convert.ToString(outputPhase);
            // Only the listed phases are copied, with a prefix, so "input" becomes "pairing-input"
            // and anything else leaves "pairing".
            if (Array.IndexOf(new[] { "arguments", "input", "pairing" }, safePhase) >= 0) phase = "pairing-" + safePhase;
          }
          object exceptionType;
          if (outputMessage != null && outputMessage.TryGetValue("exceptionType", out exceptionType)) {
            var safeType = Convert.ToString(exceptionType);
            if (Array.IndexOf(new[] { "SyntaxError", "TypeError", "RangeError", "Error" }, safeType) >= 0) failureType = safeType;
          }
          throw new SafeException(IsSafeCode(code) ? code : "BROWSER_NATIVE_PAIRING_FAILED");
        }
        WriteDiagnostic(diagnosticPath, "complete", "BROWSER_NATIVE_PAIRING_SUCCEEDED", null);
        WriteMessage(new Dictionary<string, object> { { "ok", true }, { "paired", true } });
      }
    } catch (SafeException exception) {
      // failureType is set only by the pairing path, so other SafeExceptions log a null exception
      // type.
      WriteDiagnostic(diagnosticPath, phase, exception.Message, failureType);
      WriteMessage(new Dictionary<string, object> { { "ok", false }, { "code", exception.Message } });
    } catch (Exception exception) {
      // Only the exception's type name is logged and the reply uses a generic code, so exception
      // text never reaches the browser or the file.
      WriteDiagnostic(diagnosticPath, phase, "BROWSER_NATIVE_PAIRING_FAILED", exception.GetType().Name);
      WriteMessage(new Dictionary<string, object> { { "ok", false }, { "code", "BROWSER_NATIVE_PAIRING_FAILED" } });
    }
  }

  /// <summary>
  /// The already-read first message goes to the child first; a background thread then copies
  /// browser frames to the child while this thread copies child frames to stdout. When browser
  /// input ends, the thread closes the child's stdin and gives it 10 seconds before killing it.
  /// When child output ends, exit must be confirmed within 10 seconds, and the finally block kills
  /// a child still running.
  /// </summary>
  private static void RunConnection(ProcessStartInfo start, Dictionary<string, object> first) {
    using (var child = Process.Start(start)) {
      if (child == null) throw new SafeException("BROWSER_NATIVE_CONNECTION_START_FAILED");
      child.ErrorDataReceived += (_, __) => {};
      child.BeginErrorReadLine();
      var firstBytes = Encoding.UTF8.GetBytes(Json.Serialize(first));
      var output = child.StandardInput.BaseStream;
      WriteFrame(output, firstBytes);
      // Errors on this thread are swallowed, and as a background thread it does not keep the
      // process alive once Main returns.
      var copyThread = new Thread(delegate() {
        try { CopyFrames(NativeInput, output); }
        catch {}
        finally {
          try { output.Close(); } catch {}
          try { if (!child.WaitForExit(10000)) { child.Kill(); child.WaitForExit(10000); } } catch {}
        }
      }) { IsBackground = true };
      copyThread.Start();
      try {
        CopyFrames(child.StandardOutput.BaseStream, Console.OpenStandardOutput());
        if (!child.WaitForExit(10000)) throw new SafeException("BROWSER_NATIVE_CONNECTION_EXIT_UNCONFIRMED");
      } finally {
        try { if (!child.HasExited) { child.Kill(); child.WaitForExit(10000); } } catch {}
      }
    }
  }

  /// <summary>
  /// Each frame is a 4-byte length in machine byte order followed by that many bytes, re-sent
  /// unchanged. Zero bytes at a frame boundary is a clean end, while end of stream inside a header
  /// or payload throws. On little-endian Windows, header bytes 05 00 00 00 give a 5-byte payload;
  /// lengths of 0, below 0 or above 16384 throw.
  /// </summary>
  private static void CopyFrames(Stream input, Stream output) {
    while (true) {
      var rawLength = new byte[4];
      var count = input.Read(rawLength, 0, 4);
      if (count == 0) return;
      // A single Read may return fewer than 4 header bytes, so ReadRest completes the header from
      // position count.
      ReadRest(input, rawLength, count, 4);
      var length = BitConverter.ToInt32(rawLength, 0);
      if (length <= 0 || length > 16384) throw new SafeException("BROWSER_NATIVE_INPUT_INVALID");
      var bytes = new byte[length];
      ReadRest(input, bytes, 0, length);
      WriteFrame(output, bytes);
    }
  }

  /// <summary>
  /// Here length is the end index, not a count: the loop fills bytes from offset up to length and
  /// throws if the stream ends first.
  /// </summary>
  private static void ReadRest(Stream input, byte[] bytes, int offset, int length) {
    while (offset < length) {
      var count = input.Read(bytes, offset, length - offset);
      if (count == 0) throw new SafeException("BROWSER_NATIVE_INPUT_INVALID");
      offset += count;
    }
  }

  private static void WriteFrame(Stream output, byte[] bytes) {
    if (bytes.Length == 0 || bytes.Length > 16384) throw new SafeException("BROWSER_NATIVE_OUTPUT_INVALID");
    var raw = BitConverter.GetBytes(bytes.Length);
    output.Write(raw, 0, raw.Length);
    output.Write(bytes, 0, bytes.Length);
    // Flushing after every frame lets the peer see each message at once instead of waiting for a
    // buffer to fill.
    output.Flush();
  }

  /// <summary>
  /// The install root is the parent of this executable's directory. Every line of setup-layout.ini
  /// apart from "[layout]" and blank lines must be key=value, covering each of the three keys once
  /// with a rooted, existing directory. The setup-owner.json file in the config root must then have
  /// schemaVersion 1 and name the same three paths, or the call throws.
  /// </summary>
  private static Dictionary<string, string> ReadOwnedLayout() {
    var installRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
    var layoutPath = Path.Combine(installRoot, "setup-layout.ini");
    if (!File.Exists(layoutPath) || new FileInfo(layoutPath).Length > 65536) throw new SafeException("BROWSER_NATIVE_MELNOMEX_NOT_INSTALLED");
    var layout = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var line in File.ReadAllLines(layoutPath)) {
      if (line == "[layout]" || string.IsNullOrWhiteSpace(line)) continue;
      var separator = line.IndexOf('=');
      // A separator at index 0 or no '=' at all means an empty or missing key.
      if (separator <= 0) throw new SafeException("BROWSER_NATIVE_INSTALL_LAYOUT_MISMATCH");
      var key = line.Substring(0, separator);
      var value = line.Substring(separator + 1);
      if ((key != "installRoot" && key != "configRoot" && key != "stateRoot") || layout.ContainsKey(key) || !Path.IsPathRooted(value) || value.IndexOfAny(new[] { '"', '\0', '\r', '\n', '%' }) >= 0 || !SamePath(value, Path.GetFullPath(value)) || !Directory.Exists(value)) throw new SafeException("BROWSER_NATIVE_INSTALL_LAYOUT_MISMATCH");
      layout.Add(key, value);
    }
    if (layout.Count != 3 || !SamePath(installRoot, layout["installRoot"])) throw new SafeException("BROWSER_NATIVE_INSTALL_LAYOUT_MISMATCH");
    var ownerPath = Path.Combine(layout["configRoot"], "setup-owner.json");
    if (!File.Exists(ownerPath) || new FileInfo(ownerPath).Length > 65536) throw new SafeException("BROWSER_NATIVE_INSTALL_LAYOUT_MISMATCH");
    var owner = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ownerPath));
    object schemaVersion;
    if (owner == null || !owner.TryGetValue("schemaVersion", out schemaVersion) || Convert.ToInt32(schemaVersion) != 1) throw new SafeException("BROWSER_NATIVE_INSTALL_LAYOUT_MISMATCH");
    foreach (var item in layout) {
      object value;
      // Paths are compared with SamePath, so case and a trailing backslash do not matter.
      if (!owner.TryGetValue(item.Key, out value) || !SamePath(item.Value, Convert.ToString(value))) throw new SafeException("BROWSER_NATIVE_INSTALL_LAYOUT_MISMATCH");
    }
    return layout;
  }

  /// <summary>
  /// Overwrites the file on each call, so only the latest outcome remains; write errors are
  /// swallowed so logging never changes the reply.
  /// </summary>
  private static void WriteDiagnostic(string target, string phase, string code, string exceptionType) {
    if (target == null) return;
    try {
      File.WriteAllText(target, Json.Serialize(new Dictionary<string, object> {
        { "schemaVersion", 1 },
        { "phase", phase },
        { "code", code },
        { "exceptionType", exceptionType },
        { "checkedAt", DateTime.UtcNow.ToString("o") }
      }), new UTF8Encoding(false));
    } catch {}
  }

  /// <summary>
  /// ReadInt32 reads a little-endian length, and ReadBytes returns fewer bytes at end of stream,
  /// which the length check turns into an input error.
  /// </summary>
  private static Dictionary<string, object> ReadMessage() {
    using (var input = new BinaryReader(NativeInput, Encoding.UTF8, true)) {
      var length = input.ReadInt32();
      if (length <= 0 || length > MaxMessageBytes) throw new SafeException("BROWSER_NATIVE_INPUT_INVALID");
      var bytes = input.ReadBytes(length);
      if (bytes.Length != length) throw new SafeException("BROWSER_NATIVE_INPUT_INVALID");
      try { return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes)); }
      catch { throw new SafeException("BROWSER_NATIVE_INPUT_INVALID"); }
    }
  }

  /// <summary>
  /// Uses the same 4-byte length framing; failures are swallowed because standard output is the
  /// only channel back to the browser.
  /// </summary>
  private static void WriteMessage(Dictionary<string, object> value) {
    try {
      var bytes = Encoding.UTF8.GetBytes(Json.Serialize(value));
      using (var stdout = Console.OpenStandardOutput())
      using (var writer = new BinaryWriter(stdout, Encoding.UTF8, true)) {
        writer.Write(bytes.Length);
        writer.Write(bytes);
        writer.Flush();
      }
    } catch {}
  }

  /// <summary>
  /// For example "C:\App\" and "c:\app" match, while any path error yields false instead of an
  /// exception.
  /// </summary>
  private static bool SamePath(string left, string right) {
    try {
      var leftPath = Path.GetFullPath(left).TrimEnd('\\');
      var rightPath = Path.GetFullPath(right).TrimEnd('\\');
      return string.Equals(leftPath, rightPath, StringComparison.OrdinalIgnoreCase);
    } catch { return false; }
  }

  private static string Quote(string value) {
    if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0) throw new SafeException("BROWSER_NATIVE_INSTALL_LAYOUT_MISMATCH");
    return "\"" + value + "\"";
  }

  /// <summary>
  /// Accepts 1 to 80 characters drawn only from A–Z, 0–9 and underscore, so "PAIRING_DENIED" passes
  /// but "denied" or "BAD CODE" fails.
  /// </summary>
  private static bool IsSafeCode(string value) {
    if (string.IsNullOrEmpty(value) || value.Length > 80) return false;
    foreach (var character in value) {
      if ((character < 'A' || character > 'Z') && (character < '0' || character > '9') && character != '_') return false;
    }
    return true;
  }

  /// <summary>
  /// Its message is always a literal code or one that passed IsSafeCode, which is why Main can send
  /// it to the browser.
  /// </summary>
  private sealed class SafeException : Exception {
    public SafeException(string code) : base(code) {}
  }
}
