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
    const string Command = "\"/opt/Data Explorer\\DataExplorer.exe\" \"%1\"";

    static Module1Tests()
    {
        // Mono reads this at the first registry call of the process.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
    }

    /// <summary>Clears the program's keys and creates the keys that every Windows registry holds.</summary>
    public Module1Tests()
    {
        Dispose();
        Registry.ClassesRoot.CreateSubKey("Applications").Close();
        Registry.LocalMachine.CreateSubKey(@"Software\Classes").Close();
        Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications").Close();
        Registry.CurrentUser.CreateSubKey(FileExts).Close();
    }

    public void Dispose()
    {
        Registry.ClassesRoot.DeleteSubKeyTree(".osd", false);
        Registry.ClassesRoot.DeleteSubKeyTree(ProgId, false);
        Registry.ClassesRoot.DeleteSubKeyTree("Applications", false);
        Registry.LocalMachine.DeleteSubKeyTree("Software", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\DataExplorer.exe", false);
        Registry.CurrentUser.DeleteSubKeyTree(FileExts + @"\.osd", false);
        Registry.CurrentUser.DeleteSubKeyTree(Lov, false);
    }

    static object Value(RegistryKey root, string path, string name)
    {
        using (var key = root.OpenSubKey(path))
        {
            return key == null ? null : key.GetValue(name);
        }
    }

    static string[] Names(string path)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(path))
        {
            return key.GetValueNames().OrderBy(name => name, StringComparer.Ordinal).ToArray();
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
        Assert.Equal("DataExplorer.exe", Value(Registry.CurrentUser, FileExts + @"\.osd\OpenWithList", "a"));
        Assert.Equal("a", Value(Registry.CurrentUser, FileExts + @"\.osd\OpenWithList", "MRUList"));
        Assert.Equal(new[] { ProgId }, Names(FileExts + @"\.osd\OpenWithProgids"));
    }

    [Fact]
    public void UnregisterRemovesWhatRegisterWrote()
    {
        Module1.main(new[] { Folder });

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
        using (var list = Registry.CurrentUser.CreateSubKey(Lov + @"\OpenWithList"))
        {
            list.SetValue("a", "notepad.exe");
            list.SetValue("b", "wordpad.exe");
            list.SetValue("MRUList", "ab");
        }
        using (var progids = Registry.CurrentUser.CreateSubKey(Lov + @"\OpenWithProgids"))
        {
            progids.SetValue("txtfile", new byte[] { 0 });
        }

        Module1.main(new[] { Folder });
        Assert.Equal(0, Module1.main(new[] { Folder }));

        Assert.Equal(new[] { "MRUList", "a", "b", "c" }, Names(Lov + @"\OpenWithList"));
        Assert.Equal("DataExplorer.exe", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "c"));
        Assert.Equal("abc", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "MRUList"));
        Assert.Equal(new[] { ProgId, "txtfile" }, Names(Lov + @"\OpenWithProgids"));

        Assert.Equal(0, Module1.main(new string[0]));

        Assert.Equal(new[] { "MRUList", "a", "b" }, Names(Lov + @"\OpenWithList"));
        Assert.Equal("ab", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "MRUList"));
        Assert.Equal(new[] { "txtfile" }, Names(Lov + @"\OpenWithProgids"));
    }

    [Fact]
    public void UnregisterDeletesLovThatListsOnlyTheViewer()
    {
        using (var list = Registry.CurrentUser.CreateSubKey(Lov + @"\OpenWithList"))
        {
            list.SetValue("a", "DataExplorer.exe");
            list.SetValue("MRUList", "a");
        }

        Assert.Equal(0, Module1.main(new string[0]));

        Assert.Null(Registry.CurrentUser.OpenSubKey(Lov));
    }

    [Fact]
    public void RegisterCreatesLovListAndProgidsWhenMissing()
    {
        Registry.CurrentUser.CreateSubKey(Lov).Close();

        Assert.Equal(0, Module1.main(new[] { Folder }));

        Assert.Equal(new[] { "MRUList", "a" }, Names(Lov + @"\OpenWithList"));
        Assert.Equal("DataExplorer.exe", Value(Registry.CurrentUser, Lov + @"\OpenWithList", "a"));
        Assert.Equal(new[] { ProgId }, Names(Lov + @"\OpenWithProgids"));
    }

    [Fact]
    public void RegisterPrintsNullReferenceAndReturnsZeroWithoutApplicationsKey()
    {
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
            Console.SetOut(console);
        }

        Assert.Contains("NullReferenceException", output.ToString());
    }
}
