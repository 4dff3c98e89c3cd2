namespace OBVATO.Cat.Core.Utils.FileSystem;

public static class DirectoryUtils
{
	/// <summary>
	/// Files are copied with overwrite off, so an existing target file throws. The subdirectory
	/// list is taken before the destination is created.
	/// </summary>
	public static void CopyDirectory(
		string sourceDir,
		string destinationDir,
		bool recursive)
	{
		// Get information about the source directory
		var dir = new DirectoryInfo(sourceDir);

		// Check if the source directory exists
		if (!dir.Exists)
		{
			throw new DirectoryNotFoundException(
				"Source directory not found: " + dir.FullName);
		}

		// Cache directories before we start copying
		DirectoryInfo[] dirs = dir.GetDirectories();

		// Create the destination directory
		Directory.CreateDirectory(destinationDir);

		// Get the files in the source directory and copy to the destination directory
		foreach (FileInfo file in dir.GetFiles())
		{
			string targetFilePath = Path.Combine(destinationDir, file.Name);
			file.CopyTo(targetFilePath);
		}

		if (recursive)
		{
			foreach (DirectoryInfo subDir in dirs)
			{
				string newDestinationDir = Path.Combine(destinationDir, subDir.Name);

				CopyDirectory(subDir.FullName, newDestinationDir, true);
			}
		}
	}

	/// <summary>
	/// Deletes files, then subdirectories recursively, and keeps the directory itself. A missing
	/// directory throws.
	/// </summary>
	public static void ClearDirectoryContent(string directoryPath)
	{
		var di = new DirectoryInfo(directoryPath);

		foreach (FileInfo file in di.GetFiles())
		{
			file.Delete();
		}

		foreach (DirectoryInfo dir in di.GetDirectories())
		{
			dir.Delete(true);
		}
	}
}
