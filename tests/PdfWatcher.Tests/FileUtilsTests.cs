/*
 * Tests FileUtils' naming, move and readiness helpers inside a temporary directory. None of these
 * helpers overwrites a file. When a name is taken, they put "(n)" before the extension, with n the
 * lowest free number.
 */
using System.IO;
using Shared;
using Xunit;

namespace PdfWatcher.Tests
{
    public class FileUtilsTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty directory
        /// and tests cannot see each other's files.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public void SafePaths_NumberANameThatIsTaken()
        {
            File.WriteAllText(Path.Combine(_dir, "fiscalised_a.pdf"), "taken");
            File.WriteAllText(Path.Combine(_dir, "fiscalised_a(1).pdf"), "taken");

            // Worked example: fiscalised_a.pdf and fiscalised_a(1).pdf already exist, so a.pdf
            // maps to fiscalised_a(2).pdf. Nothing named fiscalised_b.pdf exists, so b.pdf keeps
            // the plain prefixed name.
            Assert.Equal(Path.Combine(_dir, "fiscalised_a(2).pdf"), FileUtils.SafeOutputPath(_dir, "a.pdf"));
            Assert.Equal(Path.Combine(_dir, "fiscalised_b.pdf"), FileUtils.SafeOutputPath(_dir, "b.pdf"));
            // With the "fiscalised_" prefix, SafePrefixedPath gives the same answer as
            // SafeOutputPath. With any other prefix, it builds the name the same way.
            Assert.Equal(Path.Combine(_dir, "fiscalised_a(2).pdf"), FileUtils.SafePrefixedPath(_dir, "fiscalised_", "a.pdf"));
            Assert.Equal(Path.Combine(_dir, "x_b.pdf"), FileUtils.SafePrefixedPath(_dir, "x_", "b.pdf"));
        }

        [Fact]
        public void SafeMoves_NeverOverwriteAFileInTheFolder()
        {
            var dest = Path.Combine(_dir, "dest");
            Directory.CreateDirectory(dest);
            File.WriteAllText(Path.Combine(dest, "r.pdf"), "old");

            var first = Path.Combine(_dir, "r.pdf");
            File.WriteAllText(first, "first");
            // r.pdf is already in dest, so the moved file lands as r(1).pdf. The retrying variant
            // then finds r(1).pdf taken as well and picks r(2).pdf.
            Assert.Equal(Path.Combine(dest, "r(1).pdf"), FileUtils.SafeMovePreserveName(dest, first));

            File.WriteAllText(first, "second");
            Assert.Equal(Path.Combine(dest, "r(2).pdf"), FileUtils.SafeMovePreserveNameWithRetry(dest, first));

            // The source is gone, and each destination file still holds its own content, which
            // proves that neither move replaced an existing file.
            Assert.False(File.Exists(first));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dest, "r.pdf")));
            Assert.Equal("first", File.ReadAllText(Path.Combine(dest, "r(1).pdf")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(dest, "r(2).pdf")));
        }

        [Fact]
        public void WaitForFileReady_TrueForAStableFile_FalseForAMissingOne()
        {
            var path = Path.Combine(_dir, "ready.pdf");
            File.WriteAllText(path, "%PDF-1.4");

            Assert.True(FileUtils.WaitForFileReady(path, 2000, 50));
            // A path that never appears gives false once the wait runs out, rather than throwing.
            Assert.False(FileUtils.WaitForFileReady(Path.Combine(_dir, "missing.pdf"), 200, 50));
        }
    }
}
