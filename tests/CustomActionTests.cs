/*
 * Each test builds a CustomAction with only targetdir set and calls one installer step, then
 * checks effects on disk or on processes. Target folders are fresh temporary folders, and the
 * executable is replaced by a Unix script or a copy of /bin/sleep so its start or end can be
 * observed. The assembly attribute below runs all tests in the assembly one at a time. This
 * matters because they change the thread culture and share the same user folders under HOME.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

using CustomActionDll;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Peltavia.Tests
{
    /// <summary>
    /// Drives CustomAction as the Windows Installer does: a Context holding targetdir, then one
    /// step with a state dictionary. HOME is a temporary folder (see the README's test command).
    /// </summary>
    public class CustomActionTests
    {
        /// <summary>
        /// Callers pass target folders ending in "/", because the tests build file paths by plain
        /// string concatenation onto targetDir.
        /// </summary>
        private static CustomAction create(string targetDir)
        {
            // What /targetdir=<dir> gives the installer (Mono's command-line parsing differs).
            var customAction = new CustomAction { Context = new InstallContext() };
            customAction.Context.Parameters["targetdir"] = targetDir;
            return customAction;
        }

        /// <summary>
        /// A GUID makes each folder unique per call, so tests never see files from each other.
        /// </summary>
        private static string newFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "Peltavia-CA-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Theory]
        [InlineData("ja-JP", "115 文字未満")]
        [InlineData("en-GB", "fewer than 115 characters")]
        public void InstallRefusesATargetDirOverTheLimitInTheUsersLanguage(string culture, string expected)
        {
            var original = Thread.CurrentThread.CurrentCulture;
            try
            {
                // With the padding slash, the accepted path is 116 characters long and the refused
                // one is 117. The message must appear in the language of the current culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
                create(new string('a', 115) + "/").Install(new Hashtable());

                var exception = Assert.Throws<InstallException>(() => create(new string('a', 116) + "/").Install(new Hashtable()));
                Assert.Contains(expected, exception.Message);
            }
            finally
            {
                // Restored in finally, so a failed assertion cannot leave the culture changed for
                // later tests.
                Thread.CurrentThread.CurrentCulture = original;
            }
        }

        [Fact]
        public void CommitDeletesUserDataStartsPeltaviaAndRemovesTheInstallState()
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Three files are planted: the pairing file and Peltavia's user.config must go. The
            // config under another program's folder must survive, which shows that Commit picks
            // folders by program name.
            var pairingInfo = Path.Combine(roaming, "SELNEVEL INC", "Peltavia Shared", "PairingInfo", "PairingInfo");
            var userConfig = Path.Combine(local, "SELNEVEL_INC", "Peltavia.exe_Url_abc", "1.0.0.0", "user.config");
            var otherConfig = Path.Combine(local, "SELNEVEL_INC", "Other.exe_Url_abc", "1.0.0.0", "user.config");
            foreach (var file in new[] { pairingInfo, userConfig, otherConfig })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "x");
            }

            var targetDir = newFolder() + "/";
            var marker = targetDir + "started";
            // The fake Peltavia.exe is a shell script that touches the marker, and it needs chmod
            // to be runnable. The marker's appearance is the only sign that Commit started the
            // program.
            File.WriteAllText(targetDir + "Peltavia.exe", "#!/bin/sh\ntouch '" + marker + "'\n");
            Process.Start("chmod", "+x \"" + targetDir + "Peltavia.exe\"").WaitForExit();
            File.WriteAllText(targetDir + "CustomActionDll.InstallState", "state");

            create(targetDir).Commit(new Hashtable());

            Assert.False(File.Exists(pairingInfo));
            Assert.False(File.Exists(userConfig));
            Assert.True(File.Exists(otherConfig));
            Assert.False(File.Exists(targetDir + "CustomActionDll.InstallState"));
            // The program is started without waiting for it, so the test polls up to 50 times at
            // 100 ms each, about 5 seconds.
            for (var i = 0; i < 50 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void UninstallEndsRunningPeltaviaProcesses()
        {
            // A copy of /bin/sleep named Peltavia runs for 60 seconds from a folder other than the
            // target folder. Its ending within 5 s shows that Uninstall finds the process by name
            // and not by location.
            var program = Path.Combine(newFolder(), "Peltavia");
            File.Copy("/bin/sleep", program);
            Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
            var running = Process.Start(program, "60");

            create(newFolder() + "/").Uninstall(new Hashtable());

            Assert.True(running.WaitForExit(5000));
        }
    }
}
