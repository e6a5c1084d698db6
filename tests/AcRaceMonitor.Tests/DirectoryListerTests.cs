/*
 * Checks DirectoryLister against a throwaway folder in the temp directory that holds a.txt, b.ini
 * and sub/c.txt. One test calls Open, CountEntries, the filename enumeration, GetFullPath and
 * Close in that order, then the static listing helpers and PrintTree. The other checks how a
 * missing folder is refused. The first test reads PrintTree's output back from tree.txt in a log
 * folder after flushing NLog. Its finally block clears the NLog configuration and Log.NLogger and
 * deletes the folder, so later tests start without that log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Telemetry;
using Xunit;

namespace AcRaceMonitor.Tests
{
	public class DirectoryListerTests
	{
		[Fact]
		public void ListsCountsFiltersAndPrintsAFolderTree()
		{
			// The GUID suffix keeps a run from reusing a folder left behind by an earlier one.
			string root = Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root + "/sub");
			File.WriteAllText(root + "/a.txt", "a");
			File.WriteAllText(root + "/b.ini", "b");
			File.WriteAllText(root + "/sub/c.txt", "c");
			try {
				var lister = new DirectoryLister();
				Assert.True(lister.Open(root + "/"));
				// Three entries: a.txt, b.ini and sub. The c.txt inside sub is not counted, and
				// the parent entry stays out until SetIncludeParent is called.
				Assert.Equal(3, lister.CountEntries());
				Assert.True(lister.PrepareToGetFilenames());
				var names = new List<string>();
				string name;
				while ((name = lister.GetNextFilename()) != null) names.Add(name);
				// Sorted ordinally so the assertion does not depend on the order the lister
				// returns names in.
				names.Sort(StringComparer.Ordinal);
				Assert.Equal(new[] { "a.txt", "b.ini", "sub" }, names.ToArray());
				Assert.Equal(root + "/a.txt", lister.GetFullPath("a.txt"));
				lister.FinishGetFilenames();
				lister.SetIncludeParent(true);
				// With the parent entry included, the same folder counts one more entry: 3 becomes
				// 4.
				Assert.Equal(4, lister.CountEntries());
				lister.Close();

				// Here the extension filter is given without a dot. Only a.txt at the top level
				// matches, and c.txt under sub is not listed.
				Assert.Equal(new[] { "a.txt" }, DirectoryLister.ListDirectory(root, new[] { "txt" }, out string error).ToArray());
				Assert.Null(error);
				// Only sub is expected, so ListExistingEntries yields the subfolder and none of
				// the files.
				Assert.Equal(new[] { "sub" }, DirectoryLister.ListExistingEntries(root, out error).ToArray());

				string log = root + "/log";
				Directory.CreateDirectory(log);
				Log.A(log, "tree.txt", true, false, null, true);
				// PrintTree takes its extension with a leading dot, unlike ListDirectory above,
				// and b.ini is expected to be left out of the tree.
				DirectoryLister.PrintTree(root, new[] { ".txt" }, true, null, true, false);
				// The flush puts buffered log output on disk before tree.txt is read.
				NLog.LogManager.Flush();
				string text = File.ReadAllText(Path.Combine(log, "tree.txt"));
				Assert.Contains("Path: " + root, text);
				Assert.Contains("a.txt", text);
				Assert.DoesNotContain("b.ini", text);
			} finally {
				NLog.LogManager.Configuration = null;
				Log.NLogger = null;
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void AMissingFolderIsRefused()
		{
			string missing = Path.Combine(Path.GetTempPath(), "none-" + Guid.NewGuid().ToString("N"));
			Assert.False(new DirectoryLister().Open(missing));
			// A lister that was never opened returns an empty string, not null, from
			// GetNextFilename, so null alone does not show that nothing was opened.
			Assert.Equal("", new DirectoryLister().GetNextFilename());
			Assert.Null(DirectoryLister.ListDirectory(missing, null, out string error));
			Assert.Equal("The directory does not exist.", error);
			Assert.Null(DirectoryLister.ListExistingEntries(missing, out error));
			Assert.Equal("The directory does not exist.", error);
		}
	}

}
