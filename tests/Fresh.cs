using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs a test body as in a newly started game: in a process of its own, so no static state or
    /// Harmony patch of an earlier boot is left.
    /// </summary>
    public static class Fresh
    {
        /// <summary>The child process: calls the public static method args[1] of the type args[0].</summary>
        public static int Main(string[] args)
        {
            try
            {
                typeof(Fresh).Assembly.GetType(args[0]).GetMethod(args[1]).Invoke(null, null);
                return 0;
            }
            catch (TargetInvocationException e)
            {
                System.Console.WriteLine(e.InnerException);
                return 1;
            }
        }

        /// <summary>
        /// Calls each public static method of <paramref name="methods"/> of <paramref name="type"/> in a fresh game, one start
        /// after another in a new folder of their own, so the first begins with the default config and PlayerPrefs.
        /// </summary>
        public static void Run(Type type, params string[] methods)
        {
            DirectoryInfo folder = Directory.CreateTempSubdirectory("game");
            try
            {
                foreach (string method in methods)
                {
                    ProcessStartInfo start = new ProcessStartInfo("dotnet")
                    {
                        WorkingDirectory = folder.FullName,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false
                    };
                    start.ArgumentList.Add(typeof(Fresh).Assembly.Location);
                    start.ArgumentList.Add(type.FullName);
                    start.ArgumentList.Add(method);
                    using Process child = Process.Start(start);
                    Task<string> errors = child.StandardError.ReadToEndAsync();
                    string output = child.StandardOutput.ReadToEnd();
                    child.WaitForExit();
                    Assert.True(child.ExitCode == 0, method + " failed:\n" + output + errors.Result);
                }
            }
            finally
            {
                folder.Delete(true);
            }
        }

        /// <summary>What the game and the plugins print while <paramref name="action"/> runs.</summary>
        public static string Output(Action action)
        {
            TextWriter old = System.Console.Out;
            StringWriter w = new StringWriter();
            System.Console.SetOut(w);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(old);
            }
            return w.ToString();
        }
    }
}
