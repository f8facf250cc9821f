using System;
using System.IO;
using System.Xml;
using Xunit;

namespace CustomActions.Tests
{
    // Each test runs custom actions through the engine stand-in, one session at a time.
    public class CustomActionsTests : IDisposable
    {
        /// <summary>
        /// Main returns the proxy's result as an int, so these are DTF's ActionResult values for
        /// Success and Failure.
        /// </summary>
        private const int Success = 0;
        private const int Failure = 1603;
        /// <summary>
        /// The tests compare files against this text exactly, so every space and newline here
        /// matters.
        /// </summary>
        private const string ManifestText =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" manifestVersion=\"1.0\">\n" +
            "  <assemblyIdentity name=\"Microsoft.Office.Outlook\" version=\"14.0.0.0\" type=\"win32\" />\n" +
            "</assembly>\n";

        /// <summary>
        /// Initialising the field on each instance creates a fresh, empty directory for every test.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            // A recursive delete also removes the fake registry tree and anything the actions
            // wrote.
            Directory.Delete(folder, true);
        }

        private static string Run(string action, string customActionData, int expectedResult)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(expectedResult, MsiEngine.Program.Main(new string[] { action, customActionData }));
            }
            finally
            {
                // Restoring in finally keeps a failed Assert.Equal from leaving later tests
                // writing into this StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void RenameDocsExplorerExesSwapsTheTwoExes()
        {
            // The contents "32" and "64" identify each file, so the swap can be checked after the
            // renames.
            File.WriteAllText(Path.Combine(folder, "OnePlaceDocsExplorer.exe"), "32");
            File.WriteAllText(Path.Combine(folder, "OnePlaceDocsExplorer_alternatebitness.exe"), "64");

            string log = Run("RenameDocsExplorerExes", "installPath=" + folder, Success);

            Assert.Contains("End RenameDocsExplorerExes", log);
            Assert.Equal("64", File.ReadAllText(Path.Combine(folder, "OnePlaceDocsExplorer.exe")));
            Assert.Equal("32", File.ReadAllText(Path.Combine(folder, "OnePlaceDocsExplorer_alternatebitness.exe")));
        }

        [Fact]
        public void RenameDocsExplorerExesRenamesALoneAlternateBitnessExe()
        {
            File.WriteAllText(Path.Combine(folder, "OnePlaceDocsExplorer_alternatebitness.exe"), "64");

            Run("RenameDocsExplorerExes", "installPath=" + folder, Success);

            // GetFiles returning exactly this one path shows that the alternate name is gone and
            // that nothing else was created.
            Assert.Equal(new string[] { Path.Combine(folder, "OnePlaceDocsExplorer.exe") }, Directory.GetFiles(folder));
            Assert.Equal("64", File.ReadAllText(Path.Combine(folder, "OnePlaceDocsExplorer.exe")));
        }

        [Theory]
        [InlineData("RegisterCOMDLLInstall")]
        [InlineData("RegisterCOMDLLUninstall")]
        public void RegisterCOMDLLLogsTheDllPath(string action)
        {
            // CustomActionData with only installPath and no dllPath must fail with 1603.
            Assert.Contains("/opt/OnePlace/OnePlaceMail.dll", Run(action, "dllPath=/opt/OnePlace/OnePlaceMail.dll", Success));
            Run(action, "installPath=/opt/OnePlace", Failure);
        }

        private string LayOutOutlook2010()
        {
            string registry = Path.Combine(folder, "registry");
            // The trailing "/" lets file names be appended with +, and the same string, slash
            // included, is stored as the InstallRoot Path value.
            string installRoot = Path.Combine(folder, "Office14") + "/";
            // Each registry key becomes a directory, and the value Path becomes a file that holds
            // its data; Office 14.0 is Outlook 2010, matching OutlookVersion=2010 below.
            string key = Directory.CreateDirectory(Path.Combine(registry, "HKEY_LOCAL_MACHINE/Software/Microsoft/Office/14.0/Outlook/InstallRoot")).FullName;
            File.WriteAllText(Path.Combine(key, "Path"), installRoot);
            Directory.CreateDirectory(installRoot);
            File.WriteAllText(installRoot + "Outlook.exe.manifest", ManifestText);
            // REGISTRY_ROOT is set for the whole process and points the actions at this tree.
            Environment.SetEnvironmentVariable("REGISTRY_ROOT", registry);
            return installRoot;
        }

        [Fact]
        public void ModifyOutlookManifestInstallBacksUpAndAddsCommonControlsOnce()
        {
            string installRoot = LayOutOutlook2010();

            // With ModifyOutlookManifest=false, the manifest must stay byte-identical and no
            // backup may appear.
            Run("ModifyOutlookManifestInstall", "ModifyOutlookManifest=false;OutlookVersion=2010", Success);
            Assert.Equal(ManifestText, File.ReadAllText(installRoot + "Outlook.exe.manifest"));
            Assert.False(File.Exists(installRoot + "OnePlaceMail_BackUp_Outlook.exe.manifest"));

            Run("ModifyOutlookManifestInstall", "ModifyOutlookManifest=true;OutlookVersion=2010", Success);
            string modified = File.ReadAllText(installRoot + "Outlook.exe.manifest");
            // A second install must leave the file unchanged, so the dependency is added only once
            // and the backup keeps the original text.
            Run("ModifyOutlookManifestInstall", "ModifyOutlookManifest=true;OutlookVersion=2010", Success);

            Assert.Equal(ManifestText, File.ReadAllText(installRoot + "OnePlaceMail_BackUp_Outlook.exe.manifest"));
            Assert.Equal(modified, File.ReadAllText(installRoot + "Outlook.exe.manifest"));
            XmlDocument manifest = new XmlDocument();
            manifest.Load(installRoot + "Outlook.exe.manifest");
            // The manifest's elements are in the asm.v1 default namespace, so the XPath needs a
            // prefix bound to it, or SelectSingleNode finds nothing.
            XmlNamespaceManager namespaces = new XmlNamespaceManager(manifest.NameTable);
            namespaces.AddNamespace("asmv1", "urn:schemas-microsoft-com:asm.v1");
            XmlNode identity = manifest.SelectSingleNode("/asmv1:assembly/asmv1:dependency/asmv1:dependentAssembly/asmv1:assemblyIdentity", namespaces);
            Assert.Equal("Microsoft.Windows.Common-Controls", identity.Attributes["name"].Value);
            Assert.Equal("6.0.0.0", identity.Attributes["version"].Value);
            Assert.Contains("<!--Added by OnePlaceMail for support of msg preview in Outlook-->", modified);
        }

        [Fact]
        public void ModifyOutlookManifestUninstallRestoresTheManifestAndDeletesTheBackup()
        {
            string installRoot = LayOutOutlook2010();
            Run("ModifyOutlookManifestInstall", "ModifyOutlookManifest=true;OutlookVersion=2010", Success);
            string modified = File.ReadAllText(installRoot + "Outlook.exe.manifest");

            // An empty OutlookVersion makes uninstall leave both the modified manifest and the
            // backup in place.
            Run("ModifyOutlookManifestUninstall", "OutlookVersion=", Success);
            Assert.Equal(modified, File.ReadAllText(installRoot + "Outlook.exe.manifest"));
            Assert.True(File.Exists(installRoot + "OnePlaceMail_BackUp_Outlook.exe.manifest"));

            Run("ModifyOutlookManifestUninstall", "OutlookVersion=2010", Success);
            Assert.False(File.Exists(installRoot + "OnePlaceMail_BackUp_Outlook.exe.manifest"));
            string restored = File.ReadAllText(installRoot + "Outlook.exe.manifest");
            Assert.DoesNotContain("dependency", restored);
            Assert.DoesNotContain("OnePlaceMail", restored);

            // A dependency that the manifest had before install stays.
            string withCommonControls = ManifestText.Replace("</assembly>", "  <dependency><dependentAssembly><assemblyIdentity name=\"Microsoft.Windows.Common-Controls\" version=\"6.0.0.0\" /></dependentAssembly></dependency>\n</assembly>");
            File.WriteAllText(installRoot + "Outlook.exe.manifest", withCommonControls);
            Run("ModifyOutlookManifestInstall", "ModifyOutlookManifest=true;OutlookVersion=2010", Success);
            Run("ModifyOutlookManifestUninstall", "OutlookVersion=2010", Success);
            Assert.Equal(withCommonControls, File.ReadAllText(installRoot + "Outlook.exe.manifest"));
        }

        [Fact]
        public void StartWebClientServiceRunsCmd()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts the stubs folder, five levels above the test binaries, first on PATH (":" is
            // the Unix separator), so the cmd that the action runs is looked up there first.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs")) + ":" + path);
            try
            {
                Run("StartWebClientService", string.Empty, Success);
            }
            finally
            {
                // PATH is restored in finally, so a failing run does not leave the stubs first on
                // PATH for other tests.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
