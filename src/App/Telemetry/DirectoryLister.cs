/*
 * Lists the names of the subdirectories and files directly inside one directory, with optional
 * filtering, and prints directory trees through the log. A DirectoryLister moves between three
 * states: closed, opened by Open, and enumerating after PrepareToGetFilenames. In the enumerating
 * state, GetNextFilename hands out one accepted name per call until FinishGetFilenames returns it
 * to opened. Close clears the listing and the filter but keeps the path. The static helpers run
 * that whole sequence on a fresh lister and return the names as a list, so most callers never
 * touch the state directly.
 */
namespace App.Telemetry
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class DirectoryLister
    {
        /// <summary>
        /// Normalized by Open to forward slashes with no trailing separator, except a lone "/"
        /// which stays as is.
        /// </summary>
        private string path;
        private List<string> entries;
        /// <summary>
        /// Position of the next unread entry in entries; it moves past both rejected and accepted
        /// entries.
        /// </summary>
        private int index;
        /// <summary>
        /// Number of entries accepted so far in the current pass, passed to the filter as its first
        /// argument.
        /// </summary>
        private int acceptedCount;
        private ItemFilter filter;
        /// <summary>
        /// 0 means closed or failed Open, 1 means opened, 2 means enumeration in progress; the
        /// public methods check this before doing any work.
        /// </summary>
        private sbyte state;
        private bool includeParent;

        public DirectoryLister()
        {
            path = null;
            entries = null;
            index = 0;
            acceptedCount = 0;
            filter = null;
            includeParent = false;
            state = 0;
        }

        ~DirectoryLister()
        {
        }

        public void SetIncludeParent(bool include)
        {
            includeParent = include;
        }

        /// <summary>
        /// Resets state to closed before validating, so a failed Open also disables a lister that
        /// was opened before. Example: "C:\data\" becomes "C:/data/" and then "C:/data".
        /// </summary>
        public bool Open(string directory, ItemFilter itemFilter = null, bool mustExist = true)
        {
            state = 0;
            if (directory == null || StringHelper.IsEmpty(directory))
            {
                Log.Error("Invalid Path Passed In");
                return false;
            }
            if (mustExist && !FileSystem.DirectoryExists(directory, false))
            {
                Log.Error("Directory does not exist: " + directory);
                return false;
            }
            path = directory;
            if (path.Contains(@"\"))
            {
                path = path.Replace(@"\", @"/");
            }
            // The length check keeps a root "/" from being trimmed to an empty string.
            if (path.Length > 1)
            {
                path = path.TrimEnd(new char[] { @"\"[0] }).TrimEnd(new char[] { @"/"[0] });
            }
            filter = itemFilter;
            entries = null;
            index = 0;
            acceptedCount = 0;
            state = 1;
            return true;
        }

        /// <summary>
        /// Reads the directory afresh on each call: ".." first when allowed, then subdirectory
        /// names, then file names, all relative to path. Returns null if the path is empty or
        /// listing throws, and an empty list if either array is null.
        /// </summary>
        private List<string> GetEntries()
        {
            if (StringHelper.IsEmpty(path))
            {
                Log.Error("No path.");
                return null;
            }
            try
            {
                string d = path;
                // A bare drive such as "C:" gets a slash, giving "C:/", so the drive root is
                // listed rather than a relative location on that drive.
                if (path.Length == 2 && path[1] == ':')
                {
                    d = d + @"/";
                }
                string[] e = Directory.GetDirectories(d);
                if (e == null)
                {
                    Log.Warning("No dirs returned.");
                    return new List<string>();
                }
                string[] f = Directory.GetFiles(d);
                if (f == null)
                {
                    Log.Warning("No files returned.");
                    return new List<string>();
                }
                List<string> g = new List<string>();
                if (StringHelper.HasText(d) && !d.Equals(@"\") && !d.Equals(@"/"))
                {
                    // No ".." is offered for a drive root such as "C:/", which contains ":" and
                    // has at most three characters.
                    if (!(d.Contains(":") && d.Length <= 3))
                    {
                        g.Add("..");
                    }
                }
                int h = d.Length;
                foreach (string l in e)
                {
                    // Paths that do not begin with the directory string are skipped, because the
                    // prefix length h is cut off to leave a bare name.
                    if (l.StartsWith(d))
                    {
                        string m = l.Substring(h);
                        if (m.StartsWith(@"\") || m.StartsWith(@"/"))
                        {
                            m = m.Substring(1);
                        }
                        if (StringHelper.HasText(m) && !m.StartsWith(@"$"))
                        {
                            g.Add(m);
                        }
                    }
                }
                foreach (string n in f)
                {
                    if (n.StartsWith(d))
                    {
                        string o = n.Substring(h);
                        if (o.StartsWith(@"\") || o.StartsWith(@"/"))
                        {
                            o = o.Substring(1);
                        }
                        // Shortcut files ending in ".lnk", ".DS_Store" and names starting with "$"
                        // are left out. Directories are only checked for "$".
                        if (StringHelper.HasText(o) && !o.EndsWith(".lnk") && !StringHelper.AreEqual(o, ".DS_Store") && !o.StartsWith(@"$"))
                        {
                            g.Add(o);
                        }
                    }
                }
                return g;
            }
            catch (Exception p)
            {
                Log.Exception(p);
                return null;
            }
        }

        /// <summary>
        /// Counts the same entries GetNextFilename would return, but from a new listing, without
        /// changing the lister's state. Returns 0 when not opened, during an enumeration, or when
        /// listing fails.
        /// </summary>
        public int CountEntries()
        {
            if (state == 0)
            {
                Log.Error("Directory not opened - call DirList::OpenDir() first.");
                return 0;
            }
            if (state == 2)
            {
                Log.Error("Error - get filenames in progress");
                return 0;
            }
            List<string> d = this.GetEntries();
            if (d == null)
            {
                return 0;
            }
            int num = 0;
            for (int i = 0; i < d.Count; i++)
            {
                if (includeParent || !StringHelper.AreEqual(d[i], ".."))
                {
                    // The filter receives the count accepted so far, so a filter can cap results
                    // by position.
                    if (filter == null || filter(num, d[i], path))
                    {
                        num++;
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// Takes one snapshot of the listing into entries and starts a new pass at the first entry.
        /// Entries added to the disk later are not seen until this is called again.
        /// </summary>
        public bool PrepareToGetFilenames()
        {
            if (state == 0 || path == null)
            {
                Log.Error("Directory not opened - call DirList::OpenDir() first.");
                return false;
            }
            if (state == 2)
            {
                Log.Error("Error - get filenames in progress");
                return false;
            }
            entries = this.GetEntries();
            if (entries == null)
            {
                return false;
            }
            index = 0;
            acceptedCount = 0;
            state = 2;
            return true;
        }

        /// <summary>
        /// Returns "" when called outside an enumeration and null once entries run out. Callers
        /// test with StringHelper.HasText, so either value ends their loop.
        /// </summary>
        public string GetNextFilename()
        {
            if (state != 2 || path == null || entries == null)
            {
                Log.Error("Call DirList::PrepareToGetFilenamesInDir() first.");
                return "";
            }
            while (index < entries.Count)
            {
                if (includeParent || !StringHelper.AreEqual(entries[index], ".."))
                {
                    if (filter == null || filter(acceptedCount, entries[index], path))
                    {
                        // index moves before the return, so the accepted entry is read back at
                        // index - 1.
                        index++;
                        acceptedCount++;
                        return entries[index - 1];
                    }
                }
                index++;
            }
            return null;
        }

        /// <summary>
        /// Joins fileName onto the normalized path. Checking for the root "/" avoids a double
        /// slash, giving "/etc" rather than "//etc".
        /// </summary>
        public string GetFullPath(string fileName)
        {
            if (state == 0 || path == null)
            {
                Log.Report(null);
                return "";
            }
            if (fileName == null || StringHelper.IsEmpty(fileName))
            {
                Log.Error("No filename");
                return "";
            }
            if (StringHelper.AreEqual(path, @"/"))
            {
                return path + fileName;
            }
            return path + @"/" + fileName;
        }

        /// <summary>
        /// Leaves the lister opened with its snapshot still held, so PrepareToGetFilenames can
        /// start another pass without calling Open again.
        /// </summary>
        public void FinishGetFilenames()
        {
            if (state != 2 || path == null)
            {
                Log.Error("Not getting files in dir");
                return;
            }
            state = 1;
        }

        /// <summary>
        /// path and includeParent survive Close, but state 0 still makes every method except Open
        /// and GetFullPath's error path refuse to run.
        /// </summary>
        public void Close()
        {
            state = 0;
            entries = null;
            index = 0;
            acceptedCount = 0;
            filter = null;
        }

        /// <summary>
        /// Returns names, not full paths, in listing order, with ".." left out because
        /// includeParent stays false. A null or empty extensions array means no filtering. On
        /// failure the list is null and error holds a message; on success error is null.
        /// </summary>
        public static List<string> ListDirectory(string directory, string[] extensions, out string error)
        {
            ExtensionFilter extensionFilter = new ExtensionFilter();
            extensionFilter.extensions = extensions;
            DirectoryLister lister = new DirectoryLister();
            bool flag = false;
            if (extensionFilter.extensions == null || extensionFilter.extensions.Length == 0)
            {
                flag = lister.Open(directory, null);
            }
            else
            {
                // A directory is checked against the same extension rule as a file, so with
                // extensions set only directories whose names match the extensions are returned.
                flag = lister.Open(directory, new ItemFilter(extensionFilter.Accepts));
            }
            if (!flag)
            {
                error = "The directory does not exist.";
                return null;
            }
            if (!lister.PrepareToGetFilenames())
            {
                error = "A problem occurred trying to access the directory.";
                lister.Close();
                return null;
            }
            List<string> list = new List<string>();
            string item;
            while (StringHelper.HasText(item = lister.GetNextFilename()))
            {
                list.Add(item);
            }
            lister.FinishGetFilenames();
            lister.Close();
            error = null;
            return list;
        }

        /// <summary>
        /// Keeps only names that exist as directories. The check joins the directory exactly as
        /// passed, not the normalized path, with "/".
        /// </summary>
        public static List<string> ListExistingEntries(string directory, out string error)
        {
            DirectoryLister lister = new DirectoryLister();
            if (!lister.Open(directory))
            {
                error = "The directory does not exist.";
                return null;
            }
            if (!lister.PrepareToGetFilenames())
            {
                error = "A problem occurred trying to access the directory.";
                lister.Close();
                return null;
            }
            List<string> list = new List<string>();
            string text;
            while (StringHelper.HasText(text = lister.GetNextFilename()))
            {
                if (FileSystem.DirectoryExists(directory + "/" + text, false))
                {
                    list.Add(text);
                }
            }
            lister.FinishGetFilenames();
            lister.Close();
            error = null;
            return list;
        }

        /// <summary>
        /// Logs the entries of a directory, one per line, after an optional header of the path and
        /// the non-blank extensions. When recursive is set, it descends into every listed entry
        /// that is a directory. Each level adds "--&gt; " to the front of the prefix, so the second
        /// level is printed with "--&gt; --&gt; ".
        /// </summary>
        public static void PrintTree(string directory, string[] extensions, bool recursive = false, string prefix = null, bool showHeader = false, bool showSeparators = false)
        {
            string text = null;
            if (showSeparators)
            {
                text = prefix;
                // The separator line is the prefix followed by 60 dashes. It stays null when
                // separators are off.
                for (int j = 0; j < 60; j++)
                {
                    text += "-";
                }
            }
            if (showHeader)
            {
                if (showSeparators)
                {
                    Log.Print(text);
                }
                Log.Print(prefix + "Path: " + directory);
                if (extensions != null)
                {
                    foreach (string text2 in extensions)
                    {
                        if (StringHelper.HasText(text2))
                        {
                            Log.Print(prefix + "Extension: " + text2);
                        }
                    }
                }
                if (showSeparators)
                {
                    Log.Print(text);
                }
            }
            else if (showSeparators)
            {
                Log.Print(text);
            }
            string text3;
            List<string> list = ListDirectory(directory, extensions, out text3);
            // The error is printed, and list is null in that case, so nothing more is listed for
            // this directory.
            if (StringHelper.HasText(text3))
            {
                Log.Print(prefix + "Error: " + text3);
            }
            if (list != null)
            {
                foreach (string text4 in list)
                {
                    Log.Print(prefix + text4);
                    if (recursive)
                    {
                        string text5 = directory + @"/" + text4;
                        if (FileSystem.DirectoryExists(text5, false))
                        {
                            PrintTree(text5, extensions, true, "--> " + prefix, showHeader, showSeparators);
                        }
                    }
                }
            }
            if (showSeparators)
            {
                Log.Print(text);
            }
        }

        /// <summary>
        /// Arguments are the number of entries accepted so far, the entry name and the normalized
        /// directory path. Returning true accepts the entry.
        /// </summary>
        public delegate bool ItemFilter(int p0, string p1, string p2);

        /// <summary>
        /// Holds the extensions that ListDirectory turns into an ItemFilter. Only the entry name is
        /// used; the count and the path are ignored.
        /// </summary>
        private sealed class ExtensionFilter
        {
            internal string[] extensions;
            public ExtensionFilter()
            {
            }

            /// <summary>
            /// "txt" matches names ending in ".txt", while ".txt" is used as given. A lone "." is
            /// longer than nothing but not longer than one character, so it becomes "..". Blank
            /// extensions are skipped, and a name that matches none is rejected.
            /// </summary>
            internal bool Accepts(int d, string e, string f)
            {
                if (e == null)
                {
                    return false;
                }
                foreach (string text in extensions)
                {
                    if (StringHelper.HasText(text))
                    {
                        if (text.Length > 1 && text.StartsWith("."))
                        {
                            if (e.EndsWith(text))
                            {
                                return true;
                            }
                        }
                        else if (e.EndsWith("." + text))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }
}
