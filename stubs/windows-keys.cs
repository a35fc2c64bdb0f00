// Stand-in for the keys that every Windows registry already holds: a fresh Mono registry store
// lacks them, and the program opens them without creating them. Run as `csharp stubs/windows-keys.cs`.
using Microsoft.Win32;

Registry.ClassesRoot.CreateSubKey("Applications").Close();
Registry.LocalMachine.CreateSubKey(@"Software\Classes").Close();
Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications").Close();
Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts").Close();
