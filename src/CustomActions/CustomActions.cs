/*
 * Installer custom actions that read their inputs from CustomActionData and act on the machine.
 * They register or unregister a COM assembly through regasm, swap two executables so the
 * alternate-bitness one takes the primary name, start the WebClient service through cmd, and add
 * or remove a common-controls dependency in the mail client's executable manifest. The manifest
 * actions share state on disk: install copies the manifest to a backup file before editing it, and
 * uninstall treats that backup's presence as proof of its own edit. The client's install folder
 * comes from GetRegistryKeyValue, which tries the 32-bit registry view before the 64-bit one.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;



namespace InstallerFunctions
{
    public class CustomActions
    {
        /// <summary>
        /// Install writes this text as an XML comment directly before the dependency it adds.
        /// Uninstall removes only a dependency preceded by a comment with exactly this text, so
        /// changing it leaves dependencies already written with the old text unrecognised.
        /// </summary>
        private const string MESSAGE_PREVIEW_COMMENT = "Added by OnePlaceMail for support of msg preview in Outlook";

        [CustomAction]
        public static ActionResult RegisterCOMDLLInstall(Session session)
        {
            session.Log("Begin CustomAction1");
            string dllPath = session.CustomActionData["dllPath"];
            session.Log(dllPath);
            // RegAsm returns nothing and reads no exit code, so this action reports success
            // whatever regasm did.
            RegAsm("/codebase", dllPath);
            session.Log("End CustomAction1");

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RegisterCOMDLLUninstall(Session session)
        {
            session.Log("Begin CustomAction1 Uninstall");
            string dllPath = session.CustomActionData["dllPath"];
            session.Log(dllPath);
            // Same path as install but with the unregister switch, so the dllPath passed at
            // uninstall must name the same assembly.
            RegAsm("/u", dllPath);
            session.Log("End CustomAction1 Uninstall");

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RenameDocsExplorerExes(Session session)
        {
            session.Log("Begin RenameDocsExplorerExes");

            string installPath = session.CustomActionData["installPath"];

            const string docsExplorer32Exe = "OnePlaceDocsExplorer.exe";
            const string docsExplorer64Exe = "OnePlaceDocsExplorer_alternatebitness.exe";
            const string docsExplorerTempExe = "OnePlaceDocsExplorer_temp.exe";

            string docsExplorer32ExePath = Path.Combine(installPath, docsExplorer32Exe);
            string docsExplorer64ExePath = Path.Combine(installPath, docsExplorer64Exe);
            string docsExplorerTempExePath = Path.Combine(installPath, docsExplorerTempExe);

            // When the alternate-bitness file is absent nothing is renamed and the action still
            // succeeds.
            if (File.Exists(docsExplorer64ExePath))
            {
                if (File.Exists(docsExplorer32ExePath))
                {
                    // This case should only execute in 64-bit OS.
                    // rename: OnePlaceDocsExplorer.exe -> OnePlaceDocsExplorer_temp.exe
                    // rename: OnePlaceDocsExplorer_alternatebitness.exe -> OnePlaceDocsExplorer.exe
                    // rename: OnePlaceDocsExplorer_temp.exe -> OnePlaceDocsExplorer_alternatebitness.exe
                    try
                    {
                        session.Log("begin rename files");
                        // The swap goes through a temporary name because File.Move throws when the
                        // destination already exists; the three moves must run in this order.
                        File.Move(docsExplorer32ExePath, docsExplorerTempExePath);
                        File.Move(docsExplorer64ExePath, docsExplorer32ExePath);
                        File.Move(docsExplorerTempExePath, docsExplorer64ExePath);
                        session.Log("end rename files");
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged, and the action still returns Success.
                        session.Log(ex.Message);
                    }
                }
                else
                {
                    // if only 64-bit exe is installed, rename, so that OnePlaceDocsExplorer.exe is 64-bit exe
                    // rename: OnePlaceDocsExplorer_alternatebitness.exe -> OnePlaceDocsExplorer.exe
                    session.Log("32-bit executable not found, but 64-bit still exists; renaming OnePlaceDocsExplorer_alternatebitness.exe to OnePlaceDocsExplorer.exe");
                    // The destination is free here because this branch runs only when the primary
                    // name is missing. This move is outside any try, so an IO exception leaves the
                    // action.
                    File.Move(docsExplorer64ExePath, docsExplorer32ExePath);
                }
            }
            
            session.Log("End RenameDocsExplorerExes");

            return ActionResult.Success;
        }

        private static void RegAsm(string parameters, string dllPath )
        {
            // The runtime directory ends with a separator, so two levels up from
            // ...\Microsoft.NET\Framework64\<ver>\ is ...\Microsoft.NET. The candidates are then
            // ...\Microsoft.NET\Framework\<ver>\regasm.exe and ...\Framework64\<ver>\regasm.exe.
            string windir = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), @"..\.."));

            string[] exePaths = new string[]
            {
                windir + @"\Framework\" + RuntimeEnvironment.GetSystemVersion() + @"\regasm.exe",
                windir + @"\Framework64\" + RuntimeEnvironment.GetSystemVersion() + @"\regasm.exe"
            };

            // Every candidate that exists is run in turn, so a machine with both folders registers
            // the assembly with both regasm copies.
            foreach(string exePath in exePaths)
            {
                if (File.Exists(exePath))
                {
                    Process process = new Process();
                    // The DLL path is quoted so paths with spaces stay one argument, and the
                    // switch follows it. UseShellExecute must be false for CreateNoWindow to take
                    // effect.
                    ProcessStartInfo psInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        Arguments = string.Format("\"{0}\" {1}", dllPath, parameters),
                        UseShellExecute = false,
                        FileName = exePath, 
                        ErrorDialog = true
                        
                    };
                    process.StartInfo = psInfo;
                    using (process)
                    {
                        process.Start();
                        // Waiting keeps the runs sequential and finished before the action
                        // returns; the exit code is not read.
                        process.WaitForExit();
                    }
                }
            }

        }

        [CustomAction]
        public static ActionResult ModifyOutlookManifestInstall(Session session)
        {
            session.Log("Begin ModifyOutlookManifestInstall");
            bool isUpdateOutlookManifest = true; 
            string modifyOutlookManifest = session.CustomActionData["ModifyOutlookManifest"];
            string outlookVersion = session.CustomActionData["OutlookVersion"];

            session.Log(modifyOutlookManifest);
            session.Log(outlookVersion);
            // Only the literal "false", in any casing, turns the edit off; any other value,
            // including an empty one, leaves it on.
            if (modifyOutlookManifest.ToLower() == "false")
            {
                isUpdateOutlookManifest = false; 
            }

            if (isUpdateOutlookManifest == true)
            {
                // Other versions skip the edit entirely and the action succeeds.
                if (outlookVersion == "2010" || outlookVersion == "2007")
                {
                    try
                    {
                        string outlookVersionForRegistryReading = string.Empty;
                        if (outlookVersion == "2010")
                        {
                            outlookVersionForRegistryReading = "14.0";
                        }
                        else if (outlookVersion == "2007")
                        {
                            outlookVersionForRegistryReading = "12.0";
                        }
                        // The Path value is concatenated directly, so it must end with a
                        // separator. For example, "X:\dir\" gives "X:\dir\Outlook.exe.manifest".
                        // An empty result leaves a bare file name resolved against the current
                        // directory.
                        string outlookInstallRootPath = GetRegistryKeyValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Office\" + outlookVersionForRegistryReading + @"\Outlook\InstallRoot\", "Path", session);
                        string outlookManifestFilePath = outlookInstallRootPath + "Outlook.exe.manifest";
                        if (FileExists(outlookManifestFilePath))
                        {
                            string backupFilePath = outlookInstallRootPath + "OnePlaceMail_BackUp_Outlook.exe.manifest";

                            // An existing backup means an earlier run already edited the manifest,
                            // so the copy and edit are both skipped rather than overwriting the
                            // backup with an edited file. Copying before modifying keeps the
                            // unedited content in the backup.
                            if (!FileExists(backupFilePath))
                            {
                                System.IO.File.Copy(outlookManifestFilePath, backupFilePath);
                                ModifyOutlookManifestFile(outlookManifestFilePath, "install", session);
                            }

                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception in the lookup, copy or edit reports failure to the
                        // installer instead of being ignored.
                        session.Log("ERROR in setting outlook manifest {0}", e.ToString());
                        return ActionResult.Failure;
                    }
                }
            }
            session.Log("End ModifyOutlookManifestInstall");
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult ModifyOutlookManifestUninstall(Session session)
        {
            session.Log("Begin CustomAction1 Uninstall");
            string outlookVersion = session.CustomActionData["OutlookVersion"];
            session.Log(outlookVersion);
            if (outlookVersion != string.Empty)
            {
                if (outlookVersion == "2010" || outlookVersion == "2007")
                {
                    string outlookVersionForRegistryReading = string.Empty;
                    if (outlookVersion == "2010")
                    {
                        outlookVersionForRegistryReading = "14.0";
                    }
                    else if (outlookVersion == "2007")
                    {
                        outlookVersionForRegistryReading = "12.0";
                    }
                    string outlookInstallRootPath = GetRegistryKeyValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Office\" + outlookVersionForRegistryReading + @"\Outlook\InstallRoot\", "Path", session);
                    string backupFilePath = outlookInstallRootPath + "OnePlaceMail_BackUp_Outlook.exe.manifest";
                    string outlookManifestFilePath = outlookInstallRootPath + "Outlook.exe.manifest";

                    // The backup is deleted and the current manifest is edited in place; the
                    // backup's content is never copied back over the manifest.
                    if (FileExists(backupFilePath))
                    {
                        System.IO.File.Delete(backupFilePath);
                        ModifyOutlookManifestFile(outlookManifestFilePath, "uninstall", session);
                    }

                }
            }
            session.Log("End CustomAction1 Uninstall");
            return ActionResult.Success;
        }

        /// <summary>
        /// Any exception from the check counts as the file not existing.
        /// </summary>
        public static bool FileExists(string sPathName)
        {
            try
            {
                return File.Exists(sPathName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void ModifyOutlookManifestFile(string manifestPath, string operation, Session session)
        {
            XmlDocument manifestDoc = new XmlDocument();
            // With no resolver, loading does not fetch DTDs or other external resources the
            // manifest references.
            manifestDoc.XmlResolver = null;
            manifestDoc.Load(manifestPath);

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(manifestDoc.NameTable);
            // The prefixes exist only for the XPath queries below; they match only if the
            // manifest's elements use these namespace URIs.
            namespaceManager.AddNamespace("asmv2", "urn:schemas-microsoft-com:asm.v2");
            namespaceManager.AddNamespace("asmv1", "urn:schemas-microsoft-com:asm.v1");


            if (operation == "install")
            {
                string targetAssemblyNameToLookFor = "microsoft.windows.common-controls";
                // XPath 1.0 has no lower-case function, so translate folds @name to lower case.
                // "Microsoft.Windows.Common-Controls" then matches regardless of its casing in the
                // file.
                string xpath = "//asmv1:dependentAssembly/asmv1:assemblyIdentity[translate(@name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')='" + targetAssemblyNameToLookFor + "']";
                // If any common-controls dependency already exists, whatever its version, nothing
                // is added and the file is not saved.
                if (manifestDoc.SelectSingleNode(xpath, namespaceManager) == null)
                {
                    XmlNode childNode = null;
                    XmlElement root = manifestDoc.DocumentElement;

                    // Add comment
                    XmlComment comment = manifestDoc.CreateComment(MESSAGE_PREVIEW_COMMENT);

                    // Add dependency
                    XmlNode dependencyNode = manifestDoc.CreateElement("dependency", manifestDoc.DocumentElement.NamespaceURI);
                    // Appending first and then inserting the comment before the new node makes the
                    // comment its immediate previous sibling, which is what uninstall checks. The
                    // elements take the root's namespace URI so they belong to the same namespace
                    // as the rest of the manifest.
                    root.AppendChild(dependencyNode);
                    root.InsertBefore(comment, dependencyNode);

                    // Add dependentAssembly
                    childNode = manifestDoc.CreateElement("dependentAssembly", manifestDoc.DocumentElement.NamespaceURI);
                    dependencyNode.AppendChild(childNode);

                    // Move focus down to next level
                    dependencyNode = childNode;

                    // Add assemblyIdentity
                    childNode = manifestDoc.CreateElement("assemblyIdentity", manifestDoc.DocumentElement.NamespaceURI);
                    // The attributes are created without a namespace, as plain attributes of the
                    // element.
                    CustomActions.SetXmlNodeAttributeValue(childNode, "type", "win32");
                    CustomActions.SetXmlNodeAttributeValue(childNode, "name", "Microsoft.Windows.Common-Controls");
                    CustomActions.SetXmlNodeAttributeValue(childNode, "version", "6.0.0.0");
                    CustomActions.SetXmlNodeAttributeValue(childNode, "processorArchitecture", "*");
                    CustomActions.SetXmlNodeAttributeValue(childNode, "publicKeyToken", "6595b64144ccf1df");
                    CustomActions.SetXmlNodeAttributeValue(childNode, "language", "*");
                    dependencyNode.AppendChild(childNode);


                    // The file is written only when the dependency was actually added.
                    manifestDoc.Save(manifestPath);
                    return;
                }
            }
            else
            {
                string targetAssemblyNameToLookFor = "microsoft.windows.common-controls";
                string xpath = "//asmv1:dependentAssembly/asmv1:assemblyIdentity[translate(@name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')='" + targetAssemblyNameToLookFor + "']";
                XmlNodeList list = manifestDoc.SelectNodes(xpath, namespaceManager);

                if (list.Count > 0)
                {
                    foreach (XmlNode node in list)
                    {
                        string version = CustomActions.GetXmlNodeAttributeValue(node, "version", "");
                        // ParentNode.ParentNode climbs from assemblyIdentity through
                        // dependentAssembly to dependency. A common-controls dependency with
                        // another version, or without the marker comment just before it, is left
                        // untouched.
                        if (version == "6.0.0.0" && (node.ParentNode.ParentNode.PreviousSibling as XmlComment)?.Value == MESSAGE_PREVIEW_COMMENT)
                        {
                            XmlNode dependencyNode = node.ParentNode.ParentNode;

                            // Clear out the dependency node before removing it.
                            dependencyNode.RemoveAll();

                            // RemoveChild on the root requires the dependency to be a direct child
                            // of the root, which is where install places it.
                            manifestDoc.DocumentElement.RemoveChild(dependencyNode);

                            // Every marker comment directly under the root is removed, not only
                            // the one next to the removed dependency.
                            foreach (XmlNode aNode in manifestDoc.DocumentElement.ChildNodes)
                            {
                                if (aNode.NodeType == XmlNodeType.Comment)
                                    if (((XmlComment)aNode).Value == MESSAGE_PREVIEW_COMMENT)
                                        manifestDoc.DocumentElement.RemoveChild(aNode);
                            }

                            // Only the first matching dependency is removed; the save happens only
                            // in this branch.
                            manifestDoc.Save(manifestPath);
                            return;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// The key name must start with a hive name followed by a backslash, because RegFind splits
        /// at the first backslash to pick the hive. The 32-bit view is read first and the 64-bit
        /// view only when that gives null or empty.
        /// </summary>
        public static string GetRegistryKeyValue(string regKeyName, string regKeyValueName, Session session)
        {
            string sRet = string.Empty;

            try
            {
                RegistryPermission regPermission = new RegistryPermission(RegistryPermissionAccess.Read, regKeyName);
                regPermission.Assert();
                try
                {
                    OPMRegistryOperations registryOperations = new OPMRegistryOperations();
                    // RegFind returns null when the key cannot be opened, which also triggers the
                    // 64-bit attempt below.
                    sRet = registryOperations.RegFind(regKeyName, regKeyValueName, 32);
                }
                catch (Exception e)
                {
                    session.Log("ERROR getting registry key {0}", e.ToString());
                }

                // Each view is tried in its own try block, so an exception in the 32-bit lookup
                // still lets the 64-bit lookup run. If the 64-bit lookup throws, a null from the
                // first lookup is what gets returned.
                if (String.IsNullOrEmpty(sRet))
                {
                    try
                    {
                        OPMRegistryOperations registryOperations = new OPMRegistryOperations();
                        sRet = registryOperations.RegFind(regKeyName, regKeyValueName, 64);
                    }
                    catch (Exception e)
                    {
                        session.Log("ERROR getting registry key {0}", e.ToString());
                    }
                }
            }
            catch (Exception e)
            {

                session.Log("ERROR getting registry key {0}", e.ToString());

            }
            return sRet;
        }

        public static void SetXmlNodeAttributeValue(XmlNode node, string attributeName, string attributeValue)
        {
            XmlAttribute attribute = node.OwnerDocument.CreateAttribute(attributeName);
            attribute.Value = attributeValue;
            node.Attributes.Append(attribute);
        }

        /// <summary>
        /// Returns the default when the attribute is missing or when reading the node's attributes
        /// throws.
        /// </summary>
        public static string GetXmlNodeAttributeValue(XmlNode node, string attributeName, string defaultIfAttributeMissing)
        {
            string result = defaultIfAttributeMissing;
            try
            {
                XmlNode attributeNode = node.Attributes.GetNamedItem(attributeName);
                if (attributeNode != null)
                {
                    result = attributeNode.InnerText;
                }
            }
            catch
            {
                // ignore any errors, assume we should continue looking
            }
            return result;
        }

        [CustomAction]
        public static ActionResult StartWebClientService(Session session)
        {
            // The exit code is discarded, so the action succeeds even when net start fails, for
            // example when the service is already running.
            StartProcess("/c net start WebClient");

            return ActionResult.Success;
        }

        /// <summary>
        /// Runs the command line through cmd hidden and blocks until it finishes; with /c the
        /// returned code is the exit code of the command cmd ran.
        /// </summary>
        private static int StartProcess(string argumentString)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "cmd",
                Arguments = argumentString,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Process process = new Process { StartInfo = startInfo };
            process.Start();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
