/*
 * Appends colon-separated diagnostic lines to ci-ipc.txt under ProtectedStore.DataRoot, only while
 * a flag file exists under Program Files. Stage logs checkpoints and Record logs failure
 * summaries, both through Write, and neither lets an exception escape.
 */
using System;
using System.IO;
using System.Linq;

namespace GalneZo.Agent
{
    internal static class CiDiagnostics
    {
        public static void Stage(string stage)
        {
            Write(stage + ":checkpoint");
        }

        public static void Record(string stage, Exception failure)
        {
            try
            {
                // The code is kept only when every character is a lowercase ASCII letter or
                // underscore.
                var code = failure is GalneZo.Core.ClientFailure typed && typed.Code.All(c => c is >= 'a' and <= 'z' or '_')
                    ? typed.Code
                    : "none";
                // Takes the assembly name before the first comma, e.g. "System.Foo, Version=…"
                // yields "System.Foo".
                var module = failure is FileNotFoundException { FileName: { } file } && file.StartsWith("System.", StringComparison.Ordinal)
                    ? file.Split(',')[0]
                    : "none";
                if (module.Length > 100 || module.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '.')) module = "none";
                // Field order: stage, exception type, code, last P/Invoke error, module, HResult,
                // inner type, inner HResult.
                Write($"{stage}:{failure.GetType().Name}:{code}:{System.Runtime.InteropServices.Marshal.GetLastPInvokeError()}:{module}:{failure.HResult:X8}:{failure.InnerException?.GetType().Name ?? "none"}:{failure.InnerException?.HResult ?? 0:X8}");
            }
            catch { }
        }
        private static void Write(string line)
        {
            try
            {
                string flag = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GalneZo"), "ci-diagnostics.flag");
                if (!File.Exists(flag)) return;
                string path = Path.Combine(ProtectedStore.DataRoot, "ci-ipc.txt");
                // The size check precedes the append, so one final line may push the file past
                // 16384 bytes.
                if (File.Exists(path) && new FileInfo(path).Length > 16 * 1024) return;
                File.AppendAllText(path, line + "\n");
            }
            catch { }
        }
    }
}
