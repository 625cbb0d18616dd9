namespace Zallelia.Dbtool.Client
{

    using System;
    using System.Collections.Generic;
    using System.IO;

    using UnityEngine;

    /// <summary>
    /// Each path is computed once and kept in a static field.
    /// </summary>
    public static class PlatformPath
    {

        private static string _companyName;
        private static string _productName;

        private static string persistentDataPath = null;
        private static string dataPath = null;
        private static string rootPath = null;

        public static string CompanyName
        {

            get { return _companyName ?? Application.companyName; }
            set { _companyName = value; }

        }

        public static string ProductName
        {

            get { return _productName ?? Application.productName; }
            set { _productName = value; }

        }

        ///----------------------------------------------------------------------
        ///
        /// Retrieves the game data path where the games data is stored.
        ///
        /// @returns The game data path as a string.
        ///
        ///----------------------------------------------------------------------
        public static string GetGameDataPath()
        {

            if (dataPath == null)
            {

                dataPath = Application.dataPath;

            }

            return dataPath;

        }

        ///----------------------------------------------------------------------
        ///
        /// Retrieves the game root path where the game is located.
        ///
        /// @returns The game root path as a string.
        ///
        ///----------------------------------------------------------------------
        public static string GetGameRootPath()
        {

            if (rootPath == null)
            {

                // A data folder /Games/Game/Game_Data yields the root /Games/Game.
                var parts = Split(Application.dataPath);

                //We want to remove the last part of this path to get to the game root.

                parts.RemoveAt(parts.Count - 1);

                rootPath = Combine(parts);

            }

            return rootPath;

        }

        ///----------------------------------------------------------------------
        ///
        /// Retrieves a platform dependend writable persistent path.
        ///
        /// This guarantees the route outside the UnityApp.
        /// 
        /// @returns platform dependend writable persistent path.
        ///
        ///----------------------------------------------------------------------
        public static string GetPersistentPath()
        {

            // An empty result is never reused, so it is computed again on the next call.
            if (!string.IsNullOrEmpty(persistentDataPath)) return persistentDataPath;

            var path = Application.persistentDataPath;

            switch (Application.platform)
            {

                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:

                    // When the engine reports no path, LocalApplicationData is joined with the
                    // company and product names.
                    if (path.Length == 0)
                    {

                        path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

                        if (path.Length != 0)
                        {

                            path = PlatformPath.Combine(path, CompanyName, ProductName);

                        }

                        else
                        {

                            Debug.LogError("Unable to find local application data path");

                        }

                    }

                    // Moves a path under AppData\LocalLow or AppData\Roaming to AppData\Local
                    // followed by CompanyName and ProductName. A path with neither comes back
                    // unchanged.
                    path = MakePersistentPath(path, "AppData", "Local", new[] { "LocalLow", "Roaming" });

                    break;

                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:

                    // Moves a path under Library/Caches or Library/Saved Application State to
                    // Library/Application Support followed by CompanyName and ProductName.
                    path = MakePersistentPath(path, "Library", "Application Support", new[] { "Application Support", "Caches", "Saved Application State" });

                    break;

                // Linux, like every platform not listed, keeps the engine path.
                case RuntimePlatform.LinuxPlayer:

                    break;

            }

            persistentDataPath = path;

            return persistentDataPath;

        }

        ///----------------------------------------------------------------------
        ///
        /// Splits the given path into a list of parts.
        /// 
        /// @param path The path that should be splitted.
        /// 
        /// @returns List of splitted path Parts. 
        ///
        ///----------------------------------------------------------------------
        public static List<string> Split(string path)
        {

            // The root comes first, e.g. an existing file /a/b/c.txt gives ["/", "a", "b",
            // "c.txt"]. A path that is not an existing file is split as a directory, so its last
            // segment still ends up as the last part.
            var result = new List <string>();

            if (File.Exists(path))
            {

                result.Insert(0, Path.GetFileName(path));
                path = Path.GetDirectoryName(path);

            }

            var dir = new DirectoryInfo(path);

            while (dir != null)
            {

                result.Insert(0, dir.Name);
                dir = dir.Parent;

            }

            return result;

        }


        ///----------------------------------------------------------------------
        ///
        /// Combines the given parts into a path-string. 
        /// 
        /// @param pathParts The parts in order, as list or seperate params.
        /// 
        /// @returns The path-string.
        ///
        ///----------------------------------------------------------------------
        public static string Combine(params string[] pathParts)
        {

            // No parts gives an empty string. Path.Combine drops everything before a part that is
            // rooted.
            var result = string.Empty;

            if (pathParts.Length > 0)
            {

                result = pathParts[0];

                for (int i = 1; i < pathParts.Length; i++)
                {

                    result = Path.Combine(result, pathParts[i]);

                }

            }

            return result;

        }

        ///----------------------------------------------------------------------
        ///
        /// Combines the given parts into a path-string. 
        /// 
        /// @param pathParts The parts in order, as list or seperate params.
        /// 
        /// @returns The path-string.
        ///
        ///----------------------------------------------------------------------
        public static string Combine(IEnumerable<string> pathParts)
        {

            var iterator = pathParts.GetEnumerator();

            if (!iterator.MoveNext())
            {

                return string.Empty;

            }

            var result = iterator.Current;

            while (iterator.MoveNext())
            {

                result = Path.Combine(result, iterator.Current);

            }

            return result;

        }

        ///----------------------------------------------------------------------
        ///
        /// Returns relative path from a given path.
        /// 
        /// @param path The path of which the relative part is returned.
        /// @param relativeTo The path relatively to the path to be returned.
        /// 
        /// @returns The relative path resulting from the path and relative path.
        ///
        ///----------------------------------------------------------------------
        public static string GetRelativePath(string path, string relativeTo)
        {
            // Path /a/b/c relative to /a/d drops the shared / and a, turns the remaining d into
            // .., and gives ../b/c. Identical paths give an empty string.
            var pathParts = Split(path);
            var relativeParts = Split(relativeTo);

            if (pathParts.Count < 1 || relativeParts.Count < 1) return string.Empty;

            while (pathParts[0] == relativeParts[0])
            {
                
                pathParts.RemoveAt(0);
                relativeParts.RemoveAt(0);
                
                if (pathParts.Count < 1 || relativeParts.Count < 1) break;

            }

            while (relativeParts.Count > 0)
            {

                pathParts.Insert(0, "..");
                relativeParts.RemoveAt(0);

            }

            return Combine(pathParts.ToArray());

        }

        /// <summary>
        /// Scans from the end for basePathPart directly followed by one of oldPathParts, and the
        /// match nearest the end wins. Everything after basePathPart is replaced by newPathPart,
        /// CompanyName and ProductName. With no match, enginePath comes back unchanged. Matching is
        /// case-sensitive.
        /// </summary>
        private static string MakePersistentPath(string enginePath, string basePathPart, string newPathPart, params string[] oldPathParts)
        {

            var pathParts = new List<string>();
            var dir = new DirectoryInfo(enginePath);

            while (dir != null)
            {

                pathParts.Insert(0, dir.Name);
                dir = dir.Parent;

            }

            // Starting one before the last part keeps index + 1 in range.
            var index = pathParts.Count - 2;

            for (; index >= 0; index--)
            {

                if (pathParts[index].Equals(basePathPart) && Array.IndexOf(oldPathParts, pathParts[index + 1]) > -1) break;

            }

            if (index < 0)
            {

                Debug.Log("Parts not found");
                return enginePath;

            }

            pathParts.RemoveRange(index + 1, pathParts.Count - (index + 1));

            var path = Combine(pathParts.ToArray());

            path = Combine(path, newPathPart, CompanyName, ProductName);

            return path;

        }

    }

}
