/*
 * Runs Module1.main with one folder argument to register and with no arguments to unregister, then
 * checks the keys and values left under HKCR, HKLM and the user's HKCU. The static constructor
 * points Mono at a random temporary store before any registry call. Each instance constructor then
 * clears the program's keys and rebuilds the keys that Windows always holds, and Dispose clears
 * them again. Seed writes existing entries before a run, and Value and Names read the result back.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Runs Module1.main as Main does and reads the result back through Microsoft.Win32.Registry.
/// HKLM and HKCR are a fresh store of the tests' own; HKCU is the user's store, so each test clears
/// the keys the program writes there before and after it runs.
/// </summary>
public class Module1Tests : IDisposable
{
    const string ProgId = "DataExplorer.DataExplorerFileExtension";
    const string FileExts = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts";
    const string Lov = FileExts + @"\.lov";
    const string Folder = "/opt/Data Explorer";
    /// <summary>
    /// Folder holds a space, and the expected command quotes both the executable path and the %1
    /// argument, joining folder and file with a backslash.
    /// </summary>
    const string Command = "\"/opt/Data Explorer\\DataExplorer.exe\" \"%1\"";

    static Module1Tests()
    {
        // Mono reads this at the first registry call of the process.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
    }

    /// <summary>Clears the program's keys and creates the keys that every Windows registry holds.</summary>
    public Module1Tests()
    {
        // Clearing first removes keys that an earlier run left in the user's HKCU, so every test
        // starts from the same base keys.
        Dispose();
        Registry.ClassesRoot.CreateSubKey("Applications").Close();
        Registry.LocalMachine.CreateSubKey(@"Software\Classes").Close();
        Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications").Close();
        Registry.CurrentUser.CreateSubKey(FileExts).Close();
    }

    public void Dispose()
    {
        // Passing false makes a missing key no error, so Dispose also works on a store that is
        // already clean.
        Registry.ClassesRoot.DeleteSubKeyTree(".osd", false);
        Registry.ClassesRoot.DeleteSubKeyTree(ProgId, false);
        Registry.ClassesRoot.DeleteSubKeyTree("Applications", false);
        // Deleting Software removes Software\Classes with it; the constructor creates that key
        // again for the next test.
        Registry.LocalMachine.DeleteSubKeyTree("Software", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\DataExplorer.exe", false);
        Registry.CurrentUser.DeleteSubKeyTree(FileExts + @"\.osd", false);
        Registry.CurrentUser.DeleteSubKeyTree(Lov, false);
    }

    static object Value(RegistryKey root, string path, string name)
    {
        using (var key = root.OpenSubKey(path))
        {
            // A missing key gives null here, and GetValue also gives null for a missing name, so
            // asserts can compare against null either way.
            return key == null ? null : key.GetValue(name);
        }
    }

    static string[] Names(string path)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(path))
        {
            // Ordinal order puts upper case before lower case, so "MRUList" comes before "a" in
            // the expected arrays.
            return key.GetValueNames().OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>Writes the given name and value pairs to a key under HKCU, creating it.</summary>
    static void Seed(string path, params object[] namesAndValues)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(path))
        {
            // Even indexes hold names and odd ones hold values, so the array length must be even.
            for (var i = 0; i < namesAndValues.Length; i += 2)
                key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
        }
    }

    [Fact]
    public void RegisterWritesOpenCommandsAndExtensionKeys()
    {
        Assert.Equal(0, Module1.main(new[] { Folder }));

        Assert.Equal(Command, Value(Registry.ClassesRoot, @"Applications\DataExplorer.exe\shell\open\command", ""));
        Assert.Equal(Command, Value(Registry.LocalMachine, @"Software\Classes\" + ProgId + @"\shell\open\command", ""));
        Assert.Equal(Command, Value(Registry.CurrentUser, @"Software\Classes\Applications\DataExplorer.exe\shell\open\command", ""));
        Assert.Equal(ProgId, Value(Registry.ClassesRoot, ".osd", ""));
        Assert.Equal(ProgId, Value(Registry.LocalMachine, @"Software\Classes\.osd", ""));
        // With no list there before, the viewer takes slot a and MRUList becomes just "a".
        Assert.Equal("DataExplorer.exe", Value(Registry.CurrentUser, FileExts + @"\.osd\OpenWithList", "a"));
        Assert.Equal("a", Value(Registry.CurrentUser, FileExts + @"\.osd\OpenWithList", "MRUList"));
        Assert.Equal(new[] { ProgId }, Names(FileExts + @"\.osd\OpenWithProgids"));
    }

    [Fact]
    public void UnregisterRemovesWhatRegisterWrote()
    {
        Module1.main(new[] { Folder });
        // The extra subkey shows that unregistering removes the whole .osd tree, not only an empty
        // key.
        Registry.ClassesRoot.CreateSubKey(@".osd\ShellNew").Close();

        Assert.Equal(0, Module1.main(new string[0]));

        Assert.Null(Registry.ClassesRoot.OpenSubKey(".osd"));
        Assert.Null(Registry.ClassesRoot.OpenSubKey(ProgId));
        Assert.Null(Registry.ClassesRoot.OpenSubKey(@"Applications\DataExplorer.exe"));
        Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Classes\.osd"));
        Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Classes\" + ProgId));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications\DataExplorer.exe"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(FileExts + @"\.osd"));
    }

    [Fact]
    public void LovListGainsTheViewerOnceAndUnregisterTakesItBack()
    {
        // The viewer takes the free slot b, not c, and leaves with only its own slot and letter.
        Seed(Lov + @"\OpenWithList", "a", "notepad.exe", "c", "wordpad.exe", "MRUList", "ca");
        // Only the value name counts in OpenWithProgids, so a one-byte binary value is enough.
        Seed(Lov + @"\OpenWithProgids", "txtfile", new byte[] { 0 });

        Module1.main(new[] { Folder });
        // The second registration must not add the viewer again; the asserts below see one slot
        // only.
        Assert.Equal(0, Module1.main(new[] { Folder }));

        Assert.Equal(new[] { "MRUList", "a", "b", "c" }, Names(Lov + @"\OpenWithList"));
        Assert.Equal("DataExplorer.exe", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "b"));
        // The new letter b goes after the existing order "ca", giving "cab".
        Assert.Equal("cab", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "MRUList"));
        Assert.Equal(new[] { ProgId, "txtfile" }, Names(Lov + @"\OpenWithProgids"));

        Assert.Equal(0, Module1.main(new string[0]));

        Assert.Equal(new[] { "MRUList", "a", "c" }, Names(Lov + @"\OpenWithList"));
        Assert.Equal("wordpad.exe", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "c"));
        // Unregistering removes slot b and its letter, restoring the list as it was seeded.
        Assert.Equal("ca", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "MRUList"));
        Assert.Equal(new[] { "txtfile" }, Names(Lov + @"\OpenWithProgids"));
    }

    [Fact]
    public void RegisterLeavesAFullLovListAlone()
    {
        // All eight slots, a to h, are taken.
        Seed(Lov + @"\OpenWithList", "a", "1.exe", "b", "2.exe", "c", "3.exe", "d", "4.exe", "e", "5.exe", "f", "6.exe", "g", "7.exe", "h", "8.exe", "MRUList", "hgfedcba");

        Assert.Equal(0, Module1.main(new[] { Folder }));

        Assert.Equal("8.exe", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "h"));
        Assert.Equal("hgfedcba", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "MRUList"));
        // The full list gains no slot, yet OpenWithProgids is still created with the ProgId.
        Assert.Equal(new[] { ProgId }, Names(Lov + @"\OpenWithProgids"));
    }

    [Fact]
    public void UnregisterDeletesTheLovListThatHoldsOnlyTheViewerAndKeepsTheRest()
    {
        Seed(Lov + @"\OpenWithList", "a", "DataExplorer.exe", "MRUList", "a");
        Seed(Lov + @"\OpenWithProgids", ProgId, new byte[] { 0 }, "txtfile", new byte[] { 0 });
        // UserChoice is seeded to check that unregistering leaves it alone.
        Seed(Lov + @"\UserChoice", "Progid", "txtfile");

        Assert.Equal(0, Module1.main(new string[0]));

        // A list whose only entry was the viewer goes away entirely, while the other ProgId stays.
        Assert.Null(Registry.CurrentUser.OpenSubKey(Lov + @"\OpenWithList"));
        Assert.Equal(new[] { "txtfile" }, Names(Lov + @"\OpenWithProgids"));
        Assert.Equal("txtfile", Value(Registry.CurrentUser, Lov + @"\UserChoice", "Progid"));
    }

    [Fact]
    public void RegisterCreatesLovListAndProgidsWhenMissing()
    {
        // The extension key exists but has no OpenWithList or OpenWithProgids subkey.
        Registry.CurrentUser.CreateSubKey(Lov).Close();

        Assert.Equal(0, Module1.main(new[] { Folder }));

        Assert.Equal(new[] { "MRUList", "a" }, Names(Lov + @"\OpenWithList"));
        Assert.Equal("DataExplorer.exe", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "a"));
        Assert.Equal(new[] { ProgId }, Names(Lov + @"\OpenWithProgids"));
    }

    [Fact]
    public void RegisterPrintsNullReferenceAndReturnsZeroWithoutApplicationsKey()
    {
        // Without a throw flag this deletion throws if the key is missing; the constructor always
        // creates it.
        Registry.ClassesRoot.DeleteSubKeyTree("Applications");
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Module1.main(new[] { Folder }));
        }
        finally
        {
            // Restoring in finally keeps later tests writing to the real console even when the
            // assert fails.
            Console.SetOut(console);
        }

        // The exception is only printed; main still returns 0.
        Assert.Contains("NullReferenceException", output.ToString());
    }
}
