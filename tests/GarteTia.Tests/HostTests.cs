/*
 * Each test makes a fresh install under its own temporary root with Host.Install, may then alter
 * or delete files in it, runs the host once or more over length-prefixed frames with Host.Run, and
 * compares the replies and the diagnostic file left under state. Tests share no files, so any
 * order works. Within one test, connect relies on the pairing stored by an earlier pair run
 * against the same root.
 */
using Xunit;

namespace GarteTia.Tests;

public class HostTests {
  /// <summary>
  /// Sixteen characters; the short-token case drops the last one, and that input is judged invalid.
  /// </summary>
  private const string Token = "0123456789abcdef";

  [Fact]
  public void Pair_answers_paired_and_records_completion() {
    var root = Host.Install();
    Assert.Equal(new[] { "{\"ok\":true,\"paired\":true}" }, Host.Run(root, Host.Origin, Host.Message("pair", Token)));
    // A successful pair still leaves a diagnostic file, with phase complete and a null exception
    // type.
    Assert.Equal(("complete", "BROWSER_NATIVE_PAIRING_SUCCEEDED", null), Host.Diagnostic(root));
  }

  /// <summary>A pairing script that fills stderr before stdout, or one that never ends, is still answered.</summary>
  [Theory]
  [InlineData("process.stderr.write('x'.repeat(1 << 20)); process.stdout.write('{\"ok\":true}');", "{\"ok\":true,\"paired\":true}")]
  [InlineData("setInterval(() => {}, 1000);", "{\"ok\":false,\"code\":\"BROWSER_NATIVE_PAIRING_TIMEOUT\"}")]
  public void Pair_is_answered_whatever_the_pairing_script_does_with_its_pipes(string script, string reply) {
    var root = Host.Install();
    // Puts the test's script in place of the pairing script the host runs. The first case writes 1
    // << 20 = 1,048,576 bytes to stderr before writing stdout; the second never exits.
    File.WriteAllText(Path.Combine(root, "runtime/app/node_modules/@melnomex/windows-installer/dist/src/browser-native-pairing-cli.js"), script);
    Assert.Equal(new[] { reply }, Host.Run(root, Host.Origin, Host.Message("pair", Token)));
  }

  [Fact]
  public void Connect_after_pair_relays_frames_in_order_and_relays_refusal_of_another_token() {
    var root = Host.Install();
    // This reply is not checked; the run only stores the pairing that the connect runs below need.
    Host.Run(root, Host.Origin, Host.Message("pair", Token));
    // After the connect reply, each later frame comes back inside received, in the order it was
    // sent.
    Assert.Equal(
      new[] { "{\"ok\":true,\"connected\":true}", "{\"ok\":true,\"received\":{\"n\":1}}", "{\"ok\":true,\"received\":{\"n\":2}}" },
      Host.Run(root, Host.Origin, Host.Message("connect", Token), "{\"n\":1}", "{\"n\":2}"));
    // This token was never paired, so connect is refused and the trailing frame gets no reply.
    Assert.Equal(
      new[] { "{\"ok\":false,\"code\":\"BROWSER_NATIVE_NOT_PAIRED\"}" },
      Host.Run(root, Host.Origin, Host.Message("connect", "fedcba9876543210"), "{\"n\":1}"));
  }

  [Theory]
  [InlineData(null)]
  [InlineData("chrome-extension://ANOTHER_EXTENSION_ID/")]
  public void Wrong_or_missing_origin_is_rejected_without_diagnostic(string? origin) {
    var root = Host.Install();
    // A null origin passes no origin argument to the host at all.
    Assert.Equal(new[] { "{\"ok\":false,\"code\":\"BROWSER_NATIVE_ORIGIN_REJECTED\"}" }, Host.Run(root, origin, Host.Message("pair", Token)));
    Assert.Null(Host.Diagnostic(root));
  }

  [Theory]
  [InlineData("0123456789abcde", "YOUR_CHROME_EXTENSION_ID")]
  [InlineData(Token, "ANOTHER_EXTENSION_ID")]
  public void Short_token_or_another_extension_is_invalid_input(string token, string extensionId) {
    var root = Host.Install();
    Assert.Equal(new[] { "{\"ok\":false,\"code\":\"BROWSER_NATIVE_INPUT_INVALID\"}" }, Host.Run(root, Host.Origin, Host.Message("pair", token, extensionId)));
    Assert.Equal(("input", "BROWSER_NATIVE_INPUT_INVALID", null), Host.Diagnostic(root));
  }

  /// <summary>A null content deletes the file; a null phase means the run leaves no diagnostic file.</summary>
  [Theory]
  [InlineData("setup-layout.ini", null, "BROWSER_NATIVE_MELNOMEX_NOT_INSTALLED", null)]
  [InlineData("config/setup-owner.json", "{\"schemaVersion\":1,\"installRoot\":\"/elsewhere\",\"configRoot\":\"/elsewhere\",\"stateRoot\":\"/elsewhere\"}", "BROWSER_NATIVE_INSTALL_LAYOUT_MISMATCH", null)]
  [InlineData("runtime/node/node.exe", null, "BROWSER_NATIVE_RUNTIME_UNAVAILABLE", "runtime")]
  public void Broken_install_is_answered_with_its_code(string file, string? content, string code, string? phase) {
    var root = Host.Install();
    var path = Path.Combine(root, file);
    if (content == null) File.Delete(path); else File.WriteAllText(path, content);
    Assert.Equal(new[] { "{\"ok\":false,\"code\":\"" + code + "\"}" }, Host.Run(root, Host.Origin, Host.Message("pair", Token)));
    // Diagnostic returns null when there is no file, so a null phase here means no diagnostic
    // file.
    Assert.Equal(phase, Host.Diagnostic(root)?.Phase);
  }

  [Fact]
  public void Failure_of_the_pairing_script_forwards_its_code_phase_and_exception_type() {
    var root = Host.Install();
    // A directory at the path of the pairing store makes the pairing script fail to store the
    // pairing.
    Directory.CreateDirectory(Path.Combine(root, "config", "browser-native-pairing.json"));
    Assert.Equal(new[] { "{\"ok\":false,\"code\":\"BROWSER_NATIVE_PAIRING_STORE_FAILED\"}" }, Host.Run(root, Host.Origin, Host.Message("pair", Token)));
    Assert.Equal(("pairing-pairing", "BROWSER_NATIVE_PAIRING_STORE_FAILED", "Error"), Host.Diagnostic(root));
  }
}
