/*
 * Tests a key=value config file tool by calling its Run with argument arrays and checking the exit
 * code, the captured console text and the file's lines. Each test instance gets its own temp
 * directory and sends Console.Out and Console.Error to StringWriters in the constructor. Dispose
 * puts the original writers back and deletes the directory. The "Console" collection keeps these
 * tests from running in parallel with other tests in that collection that also swap the
 * process-wide console.
 */
using System;
using System.IO;
using Xunit;

namespace Security.Tests {
  [Collection("Console")]
  public class EasyConfigTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), "EasyConfigTests_" + Guid.NewGuid().ToString("N"));
    readonly TextWriter oldOut = Console.Out, oldError = Console.Error;
    readonly StringWriter output = new StringWriter(), error = new StringWriter();

    public EasyConfigTests() {
      Directory.CreateDirectory(dir);
      Console.SetOut(output);
      Console.SetError(error);
    }

    public void Dispose() {
      Console.SetOut(oldOut);
      Console.SetError(oldError);
      Directory.Delete(dir, true);
    }

    static int Run(params string[] args) => new FennoNo.EasyConfig.EasyConfig().Run(args, true);

    [Fact]
    public void SetGetAndList() {
      string file = Path.Combine(dir, "app.conf");
      Assert.Equal(0, Run(file, "name", "demo"));
      File.AppendAllLines(file, new[] { "# note" });
      Assert.Equal(0, Run(file, "port", "8080"));
      Assert.Equal(0, Run(file, "name", "test"));
      Assert.Equal(0, Run(file, "name"));
      Assert.Equal(0, Run(file));
      string nl = Environment.NewLine;
      // Only the get ("test") and the list write output; the sets print nothing.
      Assert.Equal($"test{nl}name=test{nl}port=8080{nl}", output.ToString());
      // Changing an existing key rewrites its line in place, while a new key is appended after the
      // hand-added comment line.
      Assert.Equal(new[] { "name=test", "# note", "port=8080" }, File.ReadAllLines(file));
      Assert.Equal("", error.ToString());
    }

    [Fact]
    public void MissingKeyFails() {
      string file = Path.Combine(dir, "app.conf");
      File.WriteAllLines(file, new[] { "name=demo" });
      Assert.Equal(1, Run(file, "port"));
      Assert.Equal("", output.ToString());
      Assert.Contains("port", error.ToString());
    }

    [Fact]
    public void EmptyKeyFails() {
      string file = Path.Combine(dir, "app.conf");
      Assert.Equal(1, Run(file, "", "demo"));
      // A blank key is rejected before the file is ever created.
      Assert.False(File.Exists(file));
      Assert.NotEqual("", error.ToString());
    }
  }
}
