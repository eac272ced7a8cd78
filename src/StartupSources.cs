/*
 * Reads startup entry names from five fixed places without running anything: the per-user Run key,
 * the machine Run key in its 64-bit and 32-bit registry views, and the per-user and shared Startup
 * folders. Names picks one source by index from 0 to 4. Registry sources go through
 * RegistrationNames and Validate. Folder sources go through LocalFolder, which accepts only the
 * folder's default local path, and then FolderNames. Every refusal is an exception whose type
 * tells the caller why that source was skipped.
 */
using System;
using System.Collections.Generic;
using IO = System.IO;


namespace RenveZa {
    // Startup rows show app names from registry keys and Startup folders without running code.
    internal static class StartupSources {
      /// <summary>
      /// A missing key becomes DirectoryNotFoundException and more than 512 values becomes
      /// InvalidDataException, so the caller can report the two cases differently.
      /// </summary>
      private static void Validate(Microsoft.Win32.RegistryKey found) {
        if (found == null) throw new IO.DirectoryNotFoundException("Startup list unavailable.");
        if (found.ValueCount > 512) throw new IO.InvalidDataException("Startup list too large.");
      }

      private static string[] RegistrationNames(Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view) {
        using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
        using (var run = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false)) {
          // Validate runs before GetValueNames, so a missing key throws the chosen exception
          // instead of a NullReferenceException. Both keys are still disposed when it throws.
          Validate(run); return run.GetValueNames();
        }
      }

      /// <summary>
      /// DoNotVerify returns the configured path even when the folder does not exist, so a missing
      /// folder is found later by the attribute walk.
      /// </summary>
      private static string Location(Environment.SpecialFolder id) {
        // Use the OS-configured location.
        var path = Environment.GetFolderPath(id, Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrEmpty(path)) throw new IO.DirectoryNotFoundException("Startup folder unavailable.");
        // Accepts only an absolute drive-letter path such as C:\..., and only when GetFullPath
        // leaves it unchanged. UNC paths and paths that would be rewritten, for example ones
        // containing "..", are refused.
        if (path.Length < 3 || path[1] != ':' || path[2] != '\\' ||
            (path[0] < 'A' || path[0] > 'Z') && (path[0] < 'a' || path[0] > 'z') ||
            !string.Equals(path, IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
          throw new NotSupportedException("Skipped a redirected folder.");
        return path;
      }

      private static IO.DirectoryInfo LocalFolder(bool shared) {
        // PC folder under ProgramData, or your folder in AppData\Roaming.
        string path = Location(shared ? Environment.SpecialFolder.CommonStartup : Environment.SpecialFolder.Startup);
        // Builds the default Startup path from other known folders. For example, a profile at
        // C:\Users\A must give C:\Users\A\AppData\Roaming\Microsoft\Windows\Start
        // Menu\Programs\Startup, or the folder counts as redirected.
        string expected = IO.Path.Combine(
            shared ? Location(Environment.SpecialFolder.CommonApplicationData) :
                     IO.Path.Combine(Location(Environment.SpecialFolder.UserProfile), @"AppData\Roaming"),
            @"Microsoft\Windows\Start Menu\Programs\Startup");
        if (!string.Equals(path, expected, StringComparison.OrdinalIgnoreCase))
          throw new NotSupportedException("Skipped a redirected folder.");
        // The first three characters are the drive root that Location already checked, and only
        // fixed drives are read.
        if (new IO.DriveInfo(path.Substring(0, 3)).DriveType != IO.DriveType.Fixed)
          throw new NotSupportedException("Skipped a redirected folder.");

        string current = path.Substring(0, 3);
        // Walks each component from the drive root. Any component that is a file, or that carries
        // ReparsePoint (a junction or symbolic link), stops the read, so the listing cannot be
        // sent somewhere else.
        foreach (var part in path.Substring(3).Split('\\')) {
          current = IO.Path.Combine(current, part);
          var flags = IO.File.GetAttributes(current);
          if ((flags & (IO.FileAttributes.Directory | IO.FileAttributes.ReparsePoint)) !=
              IO.FileAttributes.Directory)
            throw new NotSupportedException("Skipped a redirected folder.");
        }
        return new IO.DirectoryInfo(path);
      }

      // Shortcut names and program files, limited at 512 entries per folder.
      private static string[] FolderNames(bool shared) {
        int seen = 0;
        var names = new List<string>();
        foreach (var item in LocalFolder(shared).EnumerateFiles("*", IO.SearchOption.TopDirectoryOnly)) {
          // Every file counts toward the limit, skipped ones included, so a folder with 513 files
          // throws even when few of them are shortcuts.
          if (++seen > 512) throw new IO.InvalidDataException("Startup folder too large.");
          if ((item.Attributes & IO.FileAttributes.ReparsePoint) != 0) continue;
          if (string.Equals(item.Extension, ".lnk", StringComparison.OrdinalIgnoreCase) ||
              string.Equals(item.Extension, ".exe", StringComparison.OrdinalIgnoreCase))
            names.Add(IO.Path.GetFileNameWithoutExtension(item.Name));
        }
        return names.ToArray();
      }

      /// <summary>
      /// These indexes must stay in the same order as Locations in StartupReview, because Read uses
      /// one index both to call this method and to name the location.
      /// </summary>
      internal static IEnumerable<string> Names(int source) {
        switch (source) {
          case 0: return RegistrationNames(Microsoft.Win32.RegistryHive.CurrentUser,
                         Microsoft.Win32.RegistryView.Default);
          case 1: return RegistrationNames(Microsoft.Win32.RegistryHive.LocalMachine,
                         Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 :
                                                              Microsoft.Win32.RegistryView.Default);
          // A 32-bit OS has no separate 32-bit view, so this source returns an empty list there.
          case 2: return Environment.Is64BitOperatingSystem
                         ? RegistrationNames(Microsoft.Win32.RegistryHive.LocalMachine,
                                             Microsoft.Win32.RegistryView.Registry32)
                         : new string[0];
          case 3: return FolderNames(false);
          case 4: return FolderNames(true);
          default: throw new ArgumentOutOfRangeException("source");
        }
      }
    }
}
