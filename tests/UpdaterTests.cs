/*
 * Exercises the update program end to end as a separate process, with no in-process calls. Each
 * test builds a temporary install folder with Folder and drives the updater through Run by feeding
 * menu answers on standard input. It then checks the exit code, the console text and the files
 * left behind. Run serves a per-call copy of stubs/server over a local Python HTTP server and
 * points the updater at it through UPDATE_SERVER, so tests share no server state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace update.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Climbs four levels from the test output directory to the stubs folder. The server
        /// subfolder is what gets served, and the folder itself is put first on PATH for the
        /// updater.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

        static string Folder(string version)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "version.ini"), version);
            File.WriteAllText(Path.Combine(dir, "MultiTerminal.exe"), "old build");
            return dir;
        }

        static string Read(string dir, string name)
        {
            return File.ReadAllText(Path.Combine(dir, name));
        }

        static void AssertUntouched(string dir, string version)
        {
            // Names are sorted so the check does not depend on directory enumeration order.
            // updversion.ini is expected even though Folder never writes it, so the updater must
            // create that file and leave it in place.
            Assert.Equal(new[] { "MultiTerminal.exe", "updversion.ini", "version.ini" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
            Assert.Equal("old build", Read(dir, "MultiTerminal.exe"));
            Assert.Equal(version, Read(dir, "version.ini"));
        }

        // Runs update.dll in a terminal (script) in dir, answering with input, against a copy of stubs/server
        // that serves updateVersion as the updater's current version and lacks the file named missing.
        static (int Code, string Output) Run(string dir, string input, string updateVersion = "1.0.0", string missing = "")
        {
            string served = Directory.CreateTempSubdirectory().FullName;
            // Skipping the file named by missing lets a test make the server lack one download. An
            // empty missing matches no file name.
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "server")).Where(file => Path.GetFileName(file) != missing))
            {
                File.Copy(file, Path.Combine(served, Path.GetFileName(file)));
            }
            // This overwrites any stub copy. The default 1.0.0 is accepted, while 1.0.1 makes the
            // updater stop with code 10, as OutdatedUpdaterStopsWithCode10 shows.
            File.WriteAllText(Path.Combine(served, "updateversion.txt"), updateVersion);
            // Port 0 lets the OS choose a free port. The -u flag keeps the startup line unbuffered
            // so ReadLine below does not block.
            var serve = new ProcessStartInfo("python3", new[] { "-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", served });
            serve.RedirectStandardOutput = true;
            Process server = Process.Start(serve);
            try
            {
                string port = server.StandardOutput.ReadLine().Split(" port ")[1].Split(' ')[0];
                // script -e returns the child's exit code, which the tests assert. /dev/null
                // discards the typescript.
                var start = new ProcessStartInfo("script", new[] { "-qec", "dotnet '" + Path.Combine(AppContext.BaseDirectory, "update.dll") + "'", "/dev/null" });
                start.WorkingDirectory = dir;
                start.RedirectStandardInput = true;
                start.RedirectStandardOutput = true;
                start.Environment["UPDATE_SERVER"] = "http://127.0.0.1:" + port + "/";
                // Programs the updater launches are looked up in stubs first. The install test
                // expects the launched command line to appear in the output.
                start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
                Process program = Process.Start(start);
                program.StandardInput.Write(input);
                // Closing stdin ends the answers, so a prompt past the input sees end of stream.
                program.StandardInput.Close();
                // Output is read to the end before WaitForExit so a full pipe cannot block the
                // child.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, output);
            }
            finally
            {
                // Runs even if port parsing or launch throws, so no server outlives the call.
                server.Kill();
                server.WaitForExit();
                Directory.Delete(served, true);
            }
        }

        [Fact]
        public void InstallReplacesFilesWhenServerIsNewer()
        {
            string dir = Folder("1.0.0");
            File.WriteAllText(Path.Combine(dir, "MultiTerminal.exe.bak"), "older build");
            File.WriteAllText(Path.Combine(dir, "version.ini.bak.old"), "0.9.0");
            // Answer 1 installs, and x answers the final prompt.
            var (code, output) = Run(dir, "1\nx");
            Assert.Equal(0, code);
            Assert.Contains("/C taskkill /im MultiTerminal.exe", output);
            Assert.Contains("Версия MultiTerminal на сервере: 1.0.1", output);
            Assert.Contains("Ваша версия MultiTerminal: 1.0.0", output);
            Assert.Contains("Обновления установлены!", output);
            Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "server", "MultiTerminal.exe")), Read(dir, "MultiTerminal.exe"));
            Assert.Equal("1.0.1", Read(dir, "version.ini"));
            // The existing backups are overwritten with the pre-install contents.
            Assert.Equal("old build", Read(dir, "MultiTerminal.exe.bak"));
            Assert.Equal("1.0.0", Read(dir, "version.ini.bak.old"));
        }

        [Fact]
        public void InstallWhenCurrentChangesNothing()
        {
            string dir = Folder("1.0.1");
            var (code, output) = Run(dir, "1\nx");
            Assert.Equal(0, code);
            Assert.Contains("У вас уже установлены все последнии обновления!", output);
            AssertUntouched(dir, "1.0.1");
        }

        [Fact]
        public void RemoveRestoresFilesBeforeInstall()
        {
            string dir = Folder("1.0.0");
            Run(dir, "1\nx");
            // The empty line confirms removal, as the pardon answer below cancels it with code 5.
            var (code, output) = Run(dir, "2\n\nx");
            Assert.Equal(0, code);
            Assert.Contains("Текущее обновление удалено!", output);
            AssertUntouched(dir, "1.0.0");
            (code, output) = Run(dir, "1\nx", "1.0.0", "MultiTerminal.exe");
            Assert.NotEqual(0, code);
            (code, output) = Run(dir, "2\n\nx");
            Assert.Contains("Текущее обновление удалено!", output);
            AssertUntouched(dir, "1.0.0");
        }

        [Fact]
        public void RemoveCancelledOrWithoutBackupsChangesNothing()
        {
            string dir = Folder("1.0.0");
            var (code, output) = Run(dir, "2\npardon\n");
            Assert.Equal(5, code);
            Assert.DoesNotContain("Удаляем обновление", output);
            AssertUntouched(dir, "1.0.0");
            (code, output) = Run(dir, "2\n\nx");
            Assert.Equal(0, code);
            Assert.Contains("На вашем компьютере нету новых обновлений", output);
            AssertUntouched(dir, "1.0.0");
        }

        [Fact]
        public void OutdatedUpdaterStopsWithCode10()
        {
            string dir = Folder("1.0.0");
            var (code, output) = Run(dir, "1\nx", "1.0.1");
            Assert.Equal(10, code);
            Assert.Contains("Ошибка, код 10", output);
            AssertUntouched(dir, "1.0.0");
        }

        [Fact]
        public void UnknownAnswerExits()
        {
            string dir = Folder("1.0.0");
            var (code, output) = Run(dir, "3\n");
            Assert.Equal(0, code);
            Assert.Contains("Неизвестный символ", output);
            AssertUntouched(dir, "1.0.0");
        }
    }
}
