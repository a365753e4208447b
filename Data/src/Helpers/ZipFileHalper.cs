/*
 * Extracts zip archives into a directory and optionally deletes the archive afterwards. One
 * overload first finds the archive by looking for name fragments in a directory and then calls the
 * direct overload.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Data.Helpers
{
    public static class ZipFileHalper
    {
        public static void ExtractToDirectory(
            string pathToSearchZipFile,
            List<string> zipFileContainsNames,
            string destinationDirectoryName,
            bool deleteAfterExtract = true
            )
        {
            // A missing search directory throws DirectoryNotFoundException before any file is
            // listed.
            if (!Directory.Exists(pathToSearchZipFile))
            {
                throw new DirectoryNotFoundException(pathToSearchZipFile);
            }
            // A file matches only if its name contains every fragment. An empty fragment list
            // therefore matches every .zip file.
            var zipFiles = Directory.GetFiles(pathToSearchZipFile, "*.zip")
                .Where(zipFile => zipFileContainsNames.All(name => Path.GetFileName(zipFile).Contains(name)))
                .ToList();
            // When nothing matches, FileNotFoundException is thrown, and its message lists the
            // fragments in brackets.
            if (!zipFiles.Any())
            {
                throw new FileNotFoundException($"[{string.Join(", ", zipFileContainsNames)}]");
            }
            // Only the first match, in the order Directory.GetFiles returns, is extracted, and any
            // others are ignored.
            ExtractToDirectory(zipFiles.First(), destinationDirectoryName, deleteAfterExtract);
        }

        public static void ExtractToDirectory(
            string zipFileFullName,
            string destinationDirectoryName,
            bool deleteAfterExtract = true
            )
        {
            ZipFile.ExtractToDirectory(zipFileFullName, destinationDirectoryName);
            // Deletion runs only after extraction returns without throwing, so a failed extraction
            // leaves the archive in place.
            if (deleteAfterExtract)
            {
                DeleteFile(zipFileFullName);
            }
        }

        private static void DeleteFile(string zipFilePath)
        {
            File.Delete(zipFilePath);
        }
    }
}
