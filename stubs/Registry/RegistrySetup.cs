// STAND-IN for what Windows and the product's installer put in the registry: Mono's registry
// starts empty. Run by `run.sh service|wizard` and by the tests; argument: this folder.
using System;
using System.IO;
using Microsoft.Win32;

static class RegistrySetup
{
    static void Main(string[] args)
    {
        string stubs = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Talnerel\PocketCloud Windows Companion\RemoteAccess"))
            k.SetValue("RfbPort", 28790, RegistryValueKind.DWord);
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Close();
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"))
            k.SetValue("PortNumber", 3389, RegistryValueKind.DWord);

        // The start menu is a folder of this stand-in; "My Video" is the user's Videos folder.
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
            k.SetValue("Common Programs", Path.Combine(stubs, "StartMenu", "Common Programs"));
        string videos = Path.Combine(home, "Videos");
        Directory.CreateDirectory(videos);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
        {
            k.SetValue("Programs", Path.Combine(stubs, "StartMenu", "Programs"));
            k.SetValue("My Video", videos);
        }

        // Content types by extension, as Windows registers them (video boost, audio/video icons).
        string[,] types = {
            { ".mp4", "video/mp4" }, { ".m4v", "video/x-m4v" }, { ".mov", "video/quicktime" }, { ".avi", "video/avi" },
            { ".mpg", "video/mpeg" }, { ".mpeg", "video/mpeg" }, { ".wmv", "video/x-ms-wmv" }, { ".3gp", "video/3gpp" },
            { ".mkv", "video/x-matroska" }, { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".wma", "audio/x-ms-wma" },
            { ".m4a", "audio/x-m4a" }, { ".aac", "audio/aac" } };
        for (int i = 0; i < types.GetLength(0); i++)
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\Classes\" + types[i, 0]))
                k.SetValue("Content Type", types[i, 1]);
    }
}
