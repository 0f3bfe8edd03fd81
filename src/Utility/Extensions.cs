/*
 * Adds a DirectoryInfo extension that clears a folder: it deletes top-level files, either all of
 * them or only those with certain extensions, and removes all subfolders. A folder that does not
 * exist is left alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dorvaFen.AdapterManagement.Service.Utility
{
   public static class Extensions
    {
      /// <summary>
      /// used for self update cleanup
      /// </summary>
      /// <param name="directory"></param>
      public static void Empty(this DirectoryInfo directory, bool fullWipe)
      {
         var wipeMe = new List<string>
            {
               ".exe", ".dll", ".config", ".cer"
            };
         if (!directory.Exists) return;
         foreach (var file in directory.GetFiles())
         {
            try
            {
               // With fullWipe false, only files whose lower-cased extension is .exe, .dll,
               // .config or .cer are deleted, e.g. App.DLL but not readme.txt. A file that cannot
               // be deleted is skipped silently.
               if (wipeMe.Contains(file.Extension.ToLower()) | fullWipe)
               {
                  file.Delete();
               }
            }
            catch (Exception)
            {
            }
         }

         // Subfolders are deleted recursively whatever fullWipe is, and here a failure reaches the
         // caller.
         foreach (var subdirectory in directory.GetDirectories())
            subdirectory.Delete(true);
      }
   }
}
