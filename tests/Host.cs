using System.Diagnostics;
using System.IO;

namespace Tests
{
    // Starts the stand-in host on a copy of the scripts folder, where one file may be replaced
    // (or, with null text, removed), feeds it the input and returns the lines that it prints.
    internal static class Host
    {
        private static readonly string[] Files =
            { "ScriptHookVDotNet3.exe", "ParticleQUADEVEL.dll", "dreadnot.dll", "propQUADEVEL.txt", "pedQUADEVEL.txt", "dreadnot.ini" };

        public static string[] Run(string input, string file = null, string text = null)
        {
            string built = System.AppDomain.CurrentDomain.BaseDirectory;
            string scripts = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "scripts");
            Directory.CreateDirectory(scripts);
            foreach (var name in Files) File.Copy(Path.Combine(built, name), Path.Combine(scripts, name));
            if (file != null) File.Delete(Path.Combine(scripts, file));
            if (text != null) File.WriteAllText(Path.Combine(scripts, file), text);

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(scripts, Files[0]) + "\"")
                { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using (var host = Process.Start(start))
            {
                host.StandardInput.Write(input);
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return output.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
