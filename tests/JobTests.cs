using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace RyTuneXSetup.Tests
{
    /// <summary>
    /// Each test starts the built program the way the README does, under the display that
    /// xvfb-run gives, with the stand-ins in stubs/ and a fresh state folder, and drives it with
    /// xdotool.
    /// </summary>
    public class JobTests : IDisposable
    {
        private static readonly string Root = FindRoot();
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own state folder.
        /// </summary>
        private readonly string state = Path.Combine(Path.GetTempPath(), "rytunex-test-" + Guid.NewGuid().ToString("N"));
        private Process setup;

        [Fact]
        public void WindowOpensWithTheAssemblyVersion()
        {
            Start("");
            Assert.NotNull(WaitForWindow("Version 1.5.0"));
        }

        [Fact]
        public void InstallFromTheWindowTrustsTheCertificateAndRegistersThePackage()
        {
            // Removing the certificate first makes the test prove Install adds it, and
            // Assert.Single below also catches a duplicate.
            UseRootStore(store => store.RemoveRange(FindCertificate(store)));
            Start("");
            Click("Install");
            Assert.Contains("Installation succeeded", AnswerDialog());
            AssertExits();
            Assert.True(Registered());
            UseRootStore(store => Assert.Single(FindCertificate(store)));
        }

        [Fact]
        public void SilentUpdateReportsAndRelaunchesTheApp()
        {
            Start("--silent");
            Assert.Contains("Update succeeded", AnswerDialog());
            AssertExits();
            Assert.True(Registered());
            // The relaunch record may appear after the program exits, so it is polled.
            Assert.True(WaitFor(() => Record("launches.log") == "Elvetra.RyTuneX_h37fyha1qbnfe!App\n"));
            Assert.Equal("rytunex.exe\n", Record("taskkill.log"));
        }

        [Fact]
        public void PackageManagerUpdateShowsNoDialog()
        {
            // A dialog would block the program until answered, so it would not exit.
            Start("--packagemanager");
            AssertExits();
            Assert.True(Registered());
            Assert.Equal("", Record("launches.log"));
        }

        [Fact]
        public void WebsiteLinkOpensTheAddress()
        {
            Start("");
            Click("Website");
            Assert.True(WaitFor(() => Record("browser.log") == "https://rytunex.example\n"));
        }

        [Fact]
        public void FailedPackageInstallShowsTheInstallerMessage()
        {
            // A file where the state folder should be: Add-AppxPackage cannot register the package.
            File.WriteAllText(state, "");
            Start("");
            Click("Install");
            Assert.Contains("Installation failed: Add-AppxPackage: deployment failed", AnswerDialog());
            AssertExits();
        }

        public void Dispose()
        {
            // A test that fails before its dialog is answered leaves the program running.
            if (setup != null && !setup.HasExited)
            {
                setup.Kill();
                setup.WaitForExit();
            }
            if (Directory.Exists(state))
                Directory.Delete(state, true);
            // The failing-install test leaves a file at this path, and File.Delete does nothing
            // when none exists.
            File.Delete(state);
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        private void Start(string flag)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RyTuneXSetup.exe");
            // Trim drops the trailing space when no flag is given.
            ProcessStartInfo psi = new ProcessStartInfo("mono", ("\"" + exe + "\" " + flag).Trim()) { UseShellExecute = false };
            psi.EnvironmentVariables["windir"] = Path.Combine(Root, "stubs", "windows");
            // The stubs folder comes first, so its commands are found before the system ones.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["WINDOWS_STUB_STATE"] = state;
            setup = Process.Start(psi);
        }

        private void AssertExits()
        {
            Assert.True(setup.WaitForExit(60000), "the program did not exit");
            Assert.Equal(0, setup.ExitCode);
        }

        private bool Registered()
        {
            return File.Exists(Path.Combine(state, "packages", "Elvetra.RyTuneX"));
        }

        private string Record(string name)
        {
            string path = Path.Combine(state, name);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private static void UseRootStore(Action<X509Store> use)
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                use(store);
            }
        }

        private static X509Certificate2Collection FindCertificate(X509Store store)
        {
            return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=Elvetra", false);
        }

        private static string Run(string file, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static bool WaitFor(Func<bool> done)
        {
            // 600 polls 100 ms apart give about 60 seconds, the same limit AssertExits uses.
            for (int i = 0; i < 600; i++)
            {
                if (done())
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        private static string WaitForWindow(string name)
        {
            string id = null;
            // The anchors match the whole title, and an empty first output line means no such
            // window yet.
            Assert.True(WaitFor(() => (id = Run("xdotool", "search --onlyvisible --name \"^" + name + "$\"").Split('\n')[0]) != ""), "no window named " + name);
            return id;
        }

        private static void Click(string name)
        {
            Run("xdotool", "mousemove --window " + WaitForWindow(name) + " 5 5 click 1");
        }

        /// <summary>
        /// Mono's message box copies its caption and text to the clipboard on Ctrl+C, and xclip
        /// reads them back. Return then presses OK.
        /// </summary>
        private static string AnswerDialog()
        {
            string ok = WaitForWindow("OK");
            string text = null;
            Assert.True(WaitFor(() =>
            {
                // Copying is retried because the box may not have focus or text when first found.
                Run("xdotool", "windowfocus " + ok + " key ctrl+c");
                return (text = Run("xclip", "-o -selection clipboard")) != "";
            }));
            Run("xdotool", "key Return");
            return text;
        }
    }
}
