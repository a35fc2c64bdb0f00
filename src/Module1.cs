/*
 * Registers or unregisters a Windows file association that lets DataExplorer.exe open .osd files,
 * by writing and deleting registry keys directly. Main hands control to main, which registers when
 * a first argument is given, using it as the folder that holds DataExplorer.exe, and unregisters
 * when none is given. Registration writes the .osd extension, a ProgID and an Applications entry
 * under HKCR, HKLM Software\Classes and HKCU. It then rebuilds the per-user Explorer FileExts
 * record for .osd and, when a .lov record already exists there, adds the viewer to its Open With
 * list and progids. Unregistration deletes the same keys and takes only the viewer's own entries
 * out of the .lov record.
 */
using System;
using Microsoft.Win32;

class Module1
{
    /// <summary>Output (with a given indent) all subkeys and values of the
    /// specified registry subkey.</summary>
    internal static void PrintKeys(RegistryKey rkey)
    {
        // Only direct subkey names are read and printed; the key's values are not.
        string[] subKeys = rkey.GetSubKeyNames();
        int i = 0;

        Console.WriteLine("Subkeys of {0}", rkey.Name);
        Console.WriteLine("-----------------------------------------------");

        foreach (var subKeyName in subKeys)
        {
            Console.WriteLine(subKeyName);
            i++;
            // The counter is checked after printing, so at most 500 names appear, the 500th
            // included.
            if (i >= 500) // Don't print more than 500 entries.
                break;
        }
    }

    /// <summary>
    /// Writes the association in a fixed order: HKCR, then HKLM Software\Classes, then HKCU
    /// Classes\Applications, then HKCU Explorer FileExts. Any open that returns null on an
    /// unguarded chain throws, and main catches that as a NullReferenceException.
    /// </summary>
    internal static void registerDataExplorerFileExtension(string osdeBasePath)
    {
        // The key is opened writable so the default value can be set; it is created only when
        // missing, so other values already under .osd are kept.
        var classesRootKey = Registry.ClassesRoot.OpenSubKey(".osd", true);
        if (classesRootKey == null)
            classesRootKey = Registry.ClassesRoot.CreateSubKey(".osd");
        // The empty name sets the key's default value, which points the extension at the ProgID
        // below.
        classesRootKey.SetValue("", "DataExplorer.DataExplorerFileExtension", RegistryValueKind.String);

        var classesRootKey2 = Registry.ClassesRoot.OpenSubKey("DataExplorer.DataExplorerFileExtension", true);
        if (classesRootKey2 == null)
            classesRootKey2 = Registry.ClassesRoot.CreateSubKey("DataExplorer.DataExplorerFileExtension");
        classesRootKey2.SetValue("", "DataExplorer.DataExplorerFileExtension", RegistryValueKind.String);

        var classesRootApplications = Registry.ClassesRoot.OpenSubKey("Applications", true);
        var subKey1app = classesRootApplications.OpenSubKey("DataExplorer.exe", true);
        if (subKey1app == null)
            subKey1app = classesRootApplications.CreateSubKey("DataExplorer.exe");

        // CreateSubKey also opens a subkey that already exists, so the shell\open\command chain is
        // reused and its command overwritten.
        var subKey1shell = subKey1app.CreateSubKey("shell");
        var subKey1open = subKey1shell.CreateSubKey("open");
        var subKey1openCommand = subKey1open.CreateSubKey("command");
        // For osdeBasePath "C:\Tools" the command becomes "C:\Tools\DataExplorer.exe" "%1", and
        // the shell puts the opened file's path in place of %1.
        subKey1openCommand.SetValue("", "\"" + osdeBasePath + "\\DataExplorer.exe\" \"%1\"", Microsoft.Win32.RegistryValueKind.String);

        // set in HKLM too, useful for all users
        var hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Classes", true);
        // The HKLM .osd key is kept if present and only its default value is replaced.
        var hklmClassesKeyOsd = hklm.OpenSubKey(".osd", true);
        if (hklmClassesKeyOsd == null)
            hklmClassesKeyOsd = hklm.CreateSubKey(".osd");
        hklmClassesKeyOsd.SetValue("", "DataExplorer.DataExplorerFileExtension", RegistryValueKind.String);

        var hklmClassesKeyWinApp = hklm.OpenSubKey("DataExplorer.DataExplorerFileExtension", true);
        // Unlike .osd, the ProgID key is deleted with all its subkeys and built again, so no stale
        // verbs stay under it.
        if (hklmClassesKeyWinApp != null)
            hklm.DeleteSubKeyTree("DataExplorer.DataExplorerFileExtension");
        hklmClassesKeyWinApp = hklm.CreateSubKey("DataExplorer.DataExplorerFileExtension");
        hklmClassesKeyWinApp.SetValue("", "DataExplorer.DataExplorerFileExtension", RegistryValueKind.String);

        var subKeyHKLMshell = hklmClassesKeyWinApp.CreateSubKey("shell");

        var subKeyHKLMopen = subKeyHKLMshell.CreateSubKey("open");

        var subKeyHKLMopenCommand = subKeyHKLMopen.CreateSubKey("command");
        subKeyHKLMopenCommand.SetValue("", "\"" + osdeBasePath + "\\DataExplorer.exe\" \"%1\"", Microsoft.Win32.RegistryValueKind.String);

        // Only the last key in the chain is opened writable; the parents are only passed through.
        var hkcuSoftwareClassesApplications = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("Classes").OpenSubKey("Applications", true);
        var subKeyHKCU = hkcuSoftwareClassesApplications.OpenSubKey("DataExplorer.exe", true);

        // The per-user Applications entry is also rebuilt from nothing before its open command is
        // written.
        if (subKeyHKCU != null)
            hkcuSoftwareClassesApplications.DeleteSubKeyTree("DataExplorer.exe");
        subKeyHKCU = hkcuSoftwareClassesApplications.CreateSubKey("DataExplorer.exe");
        var subKeyHKCUshell = subKeyHKCU.CreateSubKey("shell");
        var subKeyHKCUopen = subKeyHKCUshell.CreateSubKey("open");
        var subKeyHKCUopenCommand = subKeyHKCUopen.CreateSubKey("command");
        // With no kind given, a string value is stored as a plain string, the same as the calls
        // above.
        subKeyHKCUopenCommand.SetValue("", "\"" + osdeBasePath + "\\DataExplorer.exe\" \"%1\"");

        var hkcuExplorerFileExts = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("Microsoft").OpenSubKey("Windows").OpenSubKey("CurrentVersion").OpenSubKey("Explorer").OpenSubKey("FileExts", true);
        // The whole per-user .osd record is deleted and recreated, so earlier Open With choices
        // for .osd are dropped.
        subKeyHKCU = hkcuExplorerFileExts.OpenSubKey(".osd", true); // ext contains "."
        if (subKeyHKCU != null)
            hkcuExplorerFileExts.DeleteSubKeyTree(".osd");

        var skOSD = hkcuExplorerFileExts.CreateSubKey(".osd");
        var skOSDOpenWithList = skOSD.CreateSubKey("OpenWithList");
        skOSDOpenWithList.SetValue("a", "DataExplorer.exe");
        // MRUList holds slot letters in order of use; here the single slot "a" holds the viewer.
        skOSDOpenWithList.SetValue("MRUList", "a");

        var skOSDOpenWithProgids = skOSD.CreateSubKey("OpenWithProgids");
        // A zero-length byte array is stored as an empty binary value; only the value's name, the
        // ProgID, matters to the progids list.
        byte[] barray = new byte[0];
        skOSDOpenWithProgids.SetValue("DataExplorer.DataExplorerFileExtension", barray);

        bool exists = false;
        // Slot letters for OpenWithList. Only eight exist, and a list that uses all eight is left
        // as it is.
        string[] slotLetters = { "a", "b", "c", "d", "e", "f", "g", "h" };

        // Nothing is done for .lov unless its FileExts key already exists; the key is never
        // created here.
        var skFileExtLov = hkcuExplorerFileExts.OpenSubKey(".lov", true);
        if (skFileExtLov != null)
        {
            var OpenWithListKey = skFileExtLov.OpenSubKey("OpenWithList", true);
            if (OpenWithListKey != null)
            {
                string[] openWithList = OpenWithListKey.GetValueNames();

                foreach (var entry in openWithList)
                {
                    // Value names of length zero are skipped, which leaves out the key's unnamed
                    // default value.
                    if (entry.Length >= 1) // name must be >= 1 element, its name can't be "" 
                    {
                        string val = (string)OpenWithListKey.GetValue(entry);
                        // The test is an exact, case-sensitive match on the stored value, so a
                        // differently cased entry counts as absent.
                        exists = (val == @"DataExplorer.exe");
                        if (exists)
                            break;
                    }
                }

                if (!exists)
                {
                    // The new slot is the first letter that no value uses, so a, c and MRUList
                    // give "b".
                    var index = Array.FindIndex(slotLetters, letter => Array.IndexOf(openWithList, letter) < 0);
                    // FindIndex gives -1 when all eight letters are taken, and then nothing is
                    // added.
                    if (index >= 0)
                    {
                        OpenWithListKey.SetValue(slotLetters[index], "DataExplorer.exe");
                        var mru = (string)OpenWithListKey.GetValue("MRUList");
                        // The new letter goes at the end of MRUList, so "ca" with slot "b" becomes
                        // "cab"; a missing MRUList reads as null and gives just "b".
                        OpenWithListKey.SetValue("MRUList", mru + slotLetters[index]);
                    }
                }
            }
            else
            {
                // With no list yet, the viewer takes slot "a" and is the whole MRUList.
                OpenWithListKey = skFileExtLov.CreateSubKey("OpenWithList");
                OpenWithListKey.SetValue("a", "DataExplorer.exe", RegistryValueKind.String);
                OpenWithListKey.SetValue("MRUList", "a", RegistryValueKind.String);
            }

            // The flag is reset so the result of the list search above does not leak into the
            // progid search.
            exists = false;
            var OpenWithProgids = skFileExtLov.OpenSubKey("OpenWithProgids", true);
            if (OpenWithProgids != null)
            {
                string[] progidNames = OpenWithProgids.GetValueNames();

                foreach (var progid in progidNames)
                {
                    if (progid.Length >= 1)
                    {
                        // Progids are matched by value name, not by data, because the data is the
                        // empty byte array.
                        exists = (progid == @"DataExplorer.DataExplorerFileExtension");
                        if (exists)
                            break;
                    }
                }

                if (!exists)
                {
                    byte[] barray1 = new byte[0];
                    OpenWithProgids.SetValue("DataExplorer.DataExplorerFileExtension", barray1);
                }
            }
            else
            {
                OpenWithProgids = skFileExtLov.CreateSubKey("OpenWithProgids");
                byte[] barray1 = new byte[0];
                OpenWithProgids.SetValue("DataExplorer.DataExplorerFileExtension", barray1);
            }
        }
    }
    /// <summary>
    /// Deletes every key the register step creates, each only when it is found, so running it twice
    /// or before any registration does no harm to those keys.
    /// </summary>
    internal static void unregisterDataExplorerFileExtension()
    {
        var classesRootKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(".osd", true);
        if (classesRootKey != null)
            Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(".osd");

        classesRootKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("DataExplorer.DataExplorerFileExtension", true);
        if (classesRootKey != null)
            Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree("DataExplorer.DataExplorerFileExtension");

        // delete the key
        var classesRootApplications = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Applications", true);
        var rDataExplorerApp = classesRootApplications.OpenSubKey("DataExplorer.exe", true);
        if (rDataExplorerApp != null)
            classesRootApplications.DeleteSubKeyTree("DataExplorer.exe");

        var hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Classes", true);
        var hklmClassesKeyOsd = hklm.OpenSubKey(".osd", true);
        if (hklmClassesKeyOsd != null)
            hklm.DeleteSubKeyTree(".osd");

        var hklmClassesKeyWinApp = hklm.OpenSubKey("DataExplorer.DataExplorerFileExtension", true);
        if (hklmClassesKeyWinApp != null)
            hklm.DeleteSubKeyTree("DataExplorer.DataExplorerFileExtension");

        var hkcuSoftwareClassesApplications = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("Classes").OpenSubKey("Applications", true);

        var subKeyHKCU = hkcuSoftwareClassesApplications.OpenSubKey("DataExplorer.exe", true);

        // Windows10: HKEY_CURRENT_USER\Software\Classes\Applications\DataExplorer.exe\
        if (subKeyHKCU != null)
            hkcuSoftwareClassesApplications.DeleteSubKeyTree("DataExplorer.exe");

        // windows10 : subkey of HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts                                                                                      
        var hkcuExplorerFileExts = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("Microsoft").OpenSubKey("Windows").OpenSubKey("CurrentVersion").OpenSubKey("Explorer").OpenSubKey("FileExts", true);
        // The per-user .osd record is dropped whole, as register rebuilds it whole.
        subKeyHKCU = hkcuExplorerFileExts.OpenSubKey(".osd", true); // ext contains "."
        if (subKeyHKCU != null)
            hkcuExplorerFileExts.DeleteSubKeyTree(".osd");

        // Remove entry from regvalue a,b,c,..,h
        bool exists = false;
        string[] slotLetters = { "a", "b", "c", "d", "e", "f", "g", "h" };

        // Undoes the .lov step of register: the viewer's slot, its letter in MRUList and its progid.
        var skFileExtLov = hkcuExplorerFileExts.OpenSubKey(".lov", true);
        if (skFileExtLov != null)
        {
            var OpenWithListKey = skFileExtLov.OpenSubKey("OpenWithList", true);
            var OpenWithProgids = skFileExtLov.OpenSubKey("OpenWithProgids", true);
            if (OpenWithListKey != null)
            {
                // The names include MRUList, so a list holding one slot has two names.
                string[] openWithList = OpenWithListKey.GetValueNames();

                // ideally this should probably first try to find an unused
                // slot rather than simply allocating the n+1'th slot.
                foreach (var entry in openWithList)
                {
                    if (entry.Length >= 1) // _> name must be >= 1 element, its name can't be ""
                    {
                        string val = (string)OpenWithListKey.GetValue(entry);
                        exists = (val == @"DataExplorer.exe");
                        if (exists)
                            break;
                    }
                }

                // options count = 2 one key to delete
                // That key is the list, which holds only the viewer. The rest of .lov stays.
                if ((openWithList.Length == 2) && (exists))
                {
                    skFileExtLov.DeleteSubKeyTree("OpenWithList");
                    OpenWithProgids.DeleteValue("DataExplorer.DataExplorerFileExtension");
                }
                else
                {
                    if (exists)
                    {
                        // The viewer's slot goes and only its letter leaves MRUList, so "cba" with the
                        // viewer in b gives "ca".
                        var viewerSlot = Array.Find(slotLetters, letter => (string)OpenWithListKey.GetValue(letter) == "DataExplorer.exe");
                        // A missing MRUList is read as "" so Replace runs on an empty string.
                        var mru = ((string)OpenWithListKey.GetValue("MRUList", "")).Replace(viewerSlot, "");
                        OpenWithListKey.SetValue("MRUList", mru);
                        OpenWithListKey.DeleteValue(viewerSlot);
                        OpenWithProgids.DeleteValue("DataExplorer.DataExplorerFileExtension");
                    }
                }
            }
        }
    }

    static int Main(string[] args)
    {
        return main(args);
    }

    /// <summary>
    /// A first argument selects registration and is used as the base path; no arguments select
    /// unregistration.
    /// </summary>
    internal static int main(string[] args)
    {
        int exitcode = 0;
        try
        {
            if (args.Length > 0)
            {
                // The call line is printed only for arguments longer than five characters, but
                // registration runs for any first argument.
                if (args[0] != null && args[0].Length > 5)
                    Console.WriteLine("registerDataExplorerFileExtension(" + args[0] + ")");
                registerDataExplorerFileExtension(args[0]);
            }
            else
            {
                Console.WriteLine("unregisterDataExplorerFileExtension()");
                unregisterDataExplorerFileExtension();
            }
        }
        catch (System.Security.SecurityException se)
        {
            // Security and access failures both end with exit code 740.
            Console.WriteLine("SecurityException: " + se.Message);
            // make error code for setup
            exitcode = 740;
        }
        catch (UnauthorizedAccessException unax)
        {
            Console.WriteLine("UnauthorizedAccessException: " + unax.Message);
            exitcode = 740;
        }
        catch (ArgumentException ae)
        {
            // Argument and null-reference failures are printed but leave the exit code at 0.
            Console.WriteLine("ArgumentException: " + ae.Message);
        }
        catch (NullReferenceException nre)
        {
            Console.WriteLine("NullReferenceException: " + nre.Message);
        }
        return exitcode;
    }
}
