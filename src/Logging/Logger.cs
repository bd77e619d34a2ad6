using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging {
  /// <summary>
  /// Writes a message to standard error as one line, with the level and the enclosing type's name.
  /// </summary>
  public sealed class Logger {
    private readonly string _typeName;

    private Logger(string typeName) {
      _typeName = typeName;
    }

    /// <summary>
    /// A logger named after the type whose code calls this.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Logger ForEnclosingType() =>
      new(new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "?");

    public void Error(string message) => Write("ERROR", message);

    public void Warn(string message) => Write("WARN", message);

    private void Write(string level, string message) =>
      Console.Error.WriteLine($"{level} {_typeName}: {message}");
  }
}
