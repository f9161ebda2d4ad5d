using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;
using Zalnovel.Core;
using Zalnovel.Parsing;

namespace Zalnovel.Tools.HCL.Tests
{
    /// <summary>
    /// Starts the built compiler as a user does and reads what it writes into obj.
    /// </summary>
    public static class Hcl
    {
        public static string Example => Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "examples", "Lamp");

        /// <summary>
        /// Writes the files (name, text) into a new machine folder of that name.
        /// </summary>
        public static string MakeMachine(string machine, params (string, string)[] files)
        {
            var root = Path.Combine(Path.GetTempPath(), "hcl-" + Guid.NewGuid().ToString("N"), machine);
            foreach (var (name, text) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name)));
                File.WriteAllText(Path.Combine(root, name), text);
            }
            return root;
        }

        /// <summary>
        /// Compiles the machine folder and returns the obj folder.
        /// </summary>
        public static string Compile(string root, bool small = false)
        {
            var obj = Path.Combine(Path.GetTempPath(), "hcl-obj-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "hcl.dll"), root, obj + "-out", obj }) start.ArgumentList.Add(a);
            if (small) start.ArgumentList.Add("-small");
            using (var p = Process.Start(start))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(60000)) p.Kill(true);
                Assert.True(p.HasExited && p.ExitCode == 0, output.Result);
            }
            return obj;
        }

        public static MetaTextLine Read(string obj, string file)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return MetaTextParser.ParseFile(Path.Combine(obj, file));
        }

        public static string Text(string obj, string file) => File.ReadAllText(Path.Combine(obj, file));
    }
}
