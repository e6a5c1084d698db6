/*
 * Unit tests for the small helpers: null, empty and blank checks on strings, exact and
 * case-insensitive string comparison, null-tolerant checks and lengths for arrays and lists, the
 * log facade and Logger2 writing to one file, and the desktop path builder. The log test points
 * logging at a temporary file and flushes NLog before reading it back. Afterwards it clears the
 * configuration and Log.NLogger, so the next test starts without that file target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Telemetry;
using Xunit;

// The log, the shared memory and the local port are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcRaceMonitor.Tests
{
	public class StringHelperTests
	{
		[Fact]
		public void EmptyMeansNullOrNothingButBlankAlsoTakesWhiteSpace()
		{
			Assert.True(StringHelper.IsNullOrEmpty(null));
			Assert.True(StringHelper.A(""));
			Assert.False(StringHelper.IsEmpty(" "));
			Assert.True(StringHelper.a(" "));
			Assert.True(StringHelper.IsBlank(" \t"));
			Assert.False(StringHelper.IsBlank("x"));
			Assert.Equal("", StringHelper.b(null));
			Assert.Equal(0, StringHelper.B(null));
			Assert.Equal(3, StringHelper.B("abc"));
		}

		[Fact]
		public void EqualIsExactWhileMatchingIgnoresCase()
		{
			Assert.True(StringHelper.AreEqual(null, null));
			// AreEqual treats null and an empty string as different, while SameOptional treats
			// them as the same, though not a non-empty string against an empty one.
			Assert.False(StringHelper.AreEqual(null, ""));
			Assert.False(StringHelper.A("Spa", "spa"));
			Assert.True(StringHelper.Matches("Spa", "spa"));
			Assert.True(StringHelper.B("ABS", "abs"));
			Assert.False(StringHelper.SameText(null, ""));
			Assert.True(StringHelper.SameOptional(null, ""));
			Assert.False(StringHelper.SameOptional("gp", ""));
			// Compare orders null before any string.
			Assert.True(StringHelper.Compare(null, "a") < 0);
			Assert.True(StringHelper.Compare("b", "a") > 0);
		}
	}

	public class ArrayAndListHelperTests
	{
		[Fact]
		public void NullEmptyAndFilledArrays()
		{
			int[] none = null;
			Assert.True(ArrayHelper.A(none));
			Assert.False(ArrayHelper.a(none));
			// IsEmpty gives false for a null array when its second argument is false, and true for
			// an array of length zero.
			Assert.False(ArrayHelper.IsEmpty(none, false));
			Assert.True(ArrayHelper.IsEmpty(new int[0]));
			Assert.Equal(0, ArrayHelper.B(none));
			Assert.Equal(2, ArrayHelper.GetLength(new[] { 1, 2 }));
			Assert.True(ArrayHelper.IsNotNullOrEmpty(new[] { 1 }));
			Assert.Equal(0f, ArrayHelper.a(null, 4, false, false));
			Assert.Equal(0f, ArrayHelper.a(new float[4], 4, false, false));
			Assert.Equal(7f, ArrayHelper.a(new float[] { 0, 0, 0, 0, 7 }, 4, true, true));
		}

		[Fact]
		public void NullEmptyAndFilledLists()
		{
			List<int> none = null;
			Assert.True(CollectionUtil.A(none));
			Assert.True(CollectionUtil.IsNullOrEmpty(new List<int>()));
			// HasItems gives false for a null list rather than throwing.
			Assert.False(CollectionUtil.HasItems(none));
			Assert.True(CollectionUtil.a(new List<int> { 1 }));
			Assert.Equal(0, CollectionUtil.B(none, false));
			Assert.Equal(2, CollectionUtil.B(new List<int> { 1, 2 }));
		}
	}

	public class LogTests
	{
		[Fact]
		public void LogReachesTheFileThatLogANames()
		{
			string folder = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try {
				Log.A(folder, "Test.txt", true, false, null, true);
				Log.h("through the facade");
				// Logger2 gets a module name and null. Its line is expected with the same caller
				// prefix that the facade writes.
				new Logger2("Module", null).Info("through a Logger2");
				// The flush puts buffered log output on disk before the file is read.
				NLog.LogManager.Flush();
				string text = File.ReadAllText(Path.Combine(folder, "Test.txt"));
				// Both name the method that logged.
				Assert.Contains("LogTests::LogReachesTheFileThatLogANames > through the facade", text);
				Assert.Contains("LogTests::LogReachesTheFileThatLogANames > through a Logger2", text);
			} finally {
				// Clearing the configuration and Log.NLogger drops the file target before the
				// folder holding it is deleted.
				NLog.LogManager.Configuration = null;
				Log.NLogger = null;
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void NestedDesktopPathsLieUnderTheDesktop()
		{
			// The nested path is the desktop path with each part joined by a forward slash, so a
			// and b give the desktop path followed by /a/b.
			Assert.Equal(FolderPaths.GetDesktopPath() + "/a/b", FolderPaths.GetDesktopNestedPath("a", "b"));
		}
	}
}
