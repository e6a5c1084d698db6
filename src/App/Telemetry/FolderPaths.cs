/*
 * Resolves well-known folder locations for the current user and process, and builds paths beneath
 * them. Each Get...Path getter reads the location from Environment, or for downloads expands
 * %userprofile%. It returns null, calling Log.h when logErrors is set, if StringHelper.A holds for
 * the result. Otherwise it returns the value passed through PathUtil.B. The desktop, documents and
 * downloads getters first call a PermissionChecks member and stop on false. The SubPath and
 * NestedPath variants feed a getter's result into CombineSubDirectory or CombineNestedDirectory,
 * which join parts with "/" and can create the folders. Failures come back as null or false rather
 * than as exceptions.
 */
using System;
using System.IO;


namespace App.Telemetry
{
	public static class FolderPaths
	{
		public static string GetDesktopPath(bool logErrors = true)
		{
			// When the PermissionChecks call fails, the method calls Log.N and returns null
			// whatever logErrors says; logErrors governs only the message further down.
			if (!PermissionChecks.j()) {
				Log.N();
				return null;
			}
			var path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			if (StringHelper.A(path)) {
				if (logErrors) {
					Log.h("Could not get the desktop directory.");
				}
				return null;
			}
			return PathUtil.B(path);
		}
		public static string GetDesktopSubPath(string subDirectory, bool create = false)
		{
			// GetDesktopPath runs with its default logErrors, and a null from it flows into
			// CombineSubDirectory, which rejects it again.
			return CombineSubDirectory(GetDesktopPath(), subDirectory, create);
		}


		public static string GetDocumentsPath(bool logErrors = true)
		{
			if (!PermissionChecks.K()) {
				Log.N();
				return null;
			}
			var path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if (StringHelper.A(path)) {
				if (logErrors) {
					Log.h("Could not get the documents directory.");
				}
				return null;
			}
			return PathUtil.B(path);
		}
		public static string GetDocumentsSubPath(string subDirectory, bool create = false)
		{
			return CombineSubDirectory(GetDocumentsPath(), subDirectory, create);
		}
		public static string GetDesktopNestedPath(string subDirectory, string nestedDirectory, bool create = false)
		{
			return CombineNestedDirectory(GetDesktopPath(), subDirectory, nestedDirectory, create);
		}


		public static string GetDownloadsPath(bool logErrors = true)
		{
			if (!PermissionChecks.L()) {
				Log.N();
				return null;
			}
			// Downloads has no SpecialFolder entry here, so the path is built from %userprofile%
			// with a forward slash. An unexpanded variable stays as literal text, so the
			// DirectoryExists check below is what turns away a missing folder.
			var path = Environment.ExpandEnvironmentVariables("%userprofile%/Downloads");
			if (StringHelper.A(path)) {
				if (logErrors) {
					Log.h("Could not get the downloads directory.");
				}
				return null;
			}
			if (!FileSystem.DirectoryExists(path, false)) {
				if (logErrors) {
					Log.h("Downloads folder not accessible.");
				}
				return null;
			}
			return PathUtil.B(path);
		}
		public static string GetDownloadsSubPath(string subDirectory, bool create = false)
		{
			return CombineSubDirectory(GetDownloadsPath(), subDirectory, create);
		}


		/// <summary>
		/// Unlike the desktop, documents and downloads getters, this getter and those after it make
		/// no PermissionChecks call first.
		/// </summary>
		public static string GetProgramFilesPath(bool logErrors = true)
		{
			var path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			if (StringHelper.A(path)) {
				if (logErrors) {
					Log.h("Could not get the programs directory.");
				}
				return null;
			}
			return PathUtil.B(path);
		}


		public static string GetAppDataPath(bool logErrors = true)
		{
			var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			if (StringHelper.A(path)) {
				if (logErrors) {
					Log.h("Could not get the user application data directory.");
				}
				return null;
			}
			return PathUtil.B(path);
		}
		public static string GetAppDataSubPath(string subDirectory, bool create = false)
		{
			return CombineSubDirectory(GetAppDataPath(), subDirectory, create);
		}
		public static string GetAppDataNestedPath(string subDirectory, string nestedDirectory, bool create = false)
		{
			return CombineNestedDirectory(GetAppDataPath(), subDirectory, nestedDirectory, create);
		}


		public static string GetLocalAppDataPath(bool logErrors = true)
		{
			var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			if (StringHelper.A(path)) {
				if (logErrors) {
					Log.h("Could not get the local user application data directory.");
				}
				return null;
			}
			return PathUtil.B(path);
		}
		public static string GetLocalAppDataSubPath(string subDirectory, bool create = false)
		{
			return CombineSubDirectory(GetLocalAppDataPath(), subDirectory, create);
		}
		public static string GetLocalAppDataNestedPath(string subDirectory, string nestedDirectory, bool create = false)
		{
			return CombineNestedDirectory(GetLocalAppDataPath(), subDirectory, nestedDirectory, create);
		}


		public static string GetPicturesPath(bool logErrors = true)
		{
			var path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
			if (StringHelper.A(path)) {
				if (logErrors) {
					Log.h("Could not get the photos directory.");
				}
				return null;
			}
			return PathUtil.B(path);
		}


		public static string GetSharedDataPath(bool create = false)
		{
			// Composes AppData/TelriLia/Common through two CombineSubDirectory steps; with create
			// true, each level is made if it is missing. A null from any step ends here with one
			// more Log.h call.
			var path = GetAppDataNestedPath("TelriLia", "Common", create);
			if (StringHelper.A(path)) {
				Log.h("Could not create/get directory");
				return null;
			}
			return path;
		}
		public static string GetSharedDataSubPath(string subDirectory, bool create = false)
		{
			// The shared base is fetched with create false, so this call asks for creation only of
			// the final subdirectory.
			return CombineSubDirectory(GetSharedDataPath(), subDirectory, create);
		}


		/// <summary>
		///     Get the current working directory.
		/// </summary>
		public static string GetCurrentPath(bool logErrors = true)
		{
			// Returns the raw working directory, without the PathUtil.B step the folder getters
			// apply.
			try {
				var path = Directory.GetCurrentDirectory();
				if (StringHelper.A(path)) {
					if (logErrors) {
						Log.h("No CWD.");
					}
					return null;
				}
				return path;
			} catch (NotSupportedException) {
				if (logErrors) {
					Log.h("Not supported.");
				}
				return null;
			} catch (Exception ex) {
				if (logErrors) {
					Log.A(ex);
				}
				return null;
			}
		}
		/// <summary>
		///     Set the current working directory.
		/// </summary>
		public static bool SetCurrentPath(string path)
		{
			// Any exception, such as a folder that does not exist, becomes false. The working
			// directory is process-wide, so a success changes how every later relative path
			// resolves.
			try {
				Directory.SetCurrentDirectory(path);
				return true;
			} catch (NotSupportedException) {
				Log.h("Not supported.");
				return false;
			} catch (Exception ex) {
				Log.A(ex);
				return false;
			}
		}


		/// <summary>
		///     Combines a directory with a sub directory and optionally creates the sub directory.
		/// </summary>
		private static string CombineSubDirectory(string directory, string subDirectory, bool create = false)
		{
			// Rejects a missing base or subdirectory before joining, so a null from a failed
			// getter stops here. Example: "base" and "Logs" give "base/Logs".
			if (StringHelper.A(directory) || StringHelper.A(subDirectory)) {
				Log.K();
				return null;
			}
			var path = directory + "/" + subDirectory;
			// Creation is attempted only when asked for and the folder is absent. An existing
			// folder is returned as is, and a failed creation returns null.
			if (create && !FileSystem.DirectoryExists(path, false) && !FileSystem.CreateDirectory(path, true)) {
				Log.h("Could not create directory:" + path);
				return null;
			}
			return path;
		}
		/// <summary>
		///     Combines 3 sting into a directory and optionally creates the final directory.
		/// </summary>
		private static string CombineNestedDirectory(string directory, string subDirectory, string nestedDirectory, bool create = false)
		{
			if (StringHelper.A(directory) || StringHelper.A(subDirectory) || StringHelper.A(nestedDirectory)) {
				Log.K();
				return null;
			}
			// With create true the middle folder is made first, so the nested folder gets a
			// parent. If this step returns null, the nested level is never attempted.
			var path = CombineSubDirectory(directory, subDirectory, create);
			if (StringHelper.A(path)) {
				return null;
			}
			return CombineSubDirectory(path, nestedDirectory, create);
		}
	}
}
