/*
 * Copies single files, packs a whole folder into one zip and unpacks a zip into a folder, each as
 * an awaitable operation that honours a CancellationToken and reports progress as a fraction from
 * 0 to 1 through an optional IProgress<double>. Copying uses async file streams directly. Zipping
 * and unzipping run their blocking SharpZipLib loops inside Task.Run and check the token between
 * buffers. Zip progress is throttled to whole-percent steps, and extraction counts compressed
 * bytes by wrapping the zip file in the nested ProgressStream. The three public methods share no
 * state and can be called in any order.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AISuperBuild.Helpers
{
    public static class CancellableFileHelper
    {
        /// <summary>
        /// Asynchronously copy a file (with cancellation and progress feedback)
        /// </summary>
        public static async Task CopyFileAsync(string sourceFile, string destFile, IProgress<double>? progress, CancellationToken token)
        {
            // The destination folder is created first, with any missing parents, so copying into a
            // new folder tree needs no separate setup step.
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);

            try
            {
                // The size is read once up front and is the denominator for progress, so a
                // 163840-byte file copied in two 81920-byte chunks reports 0.5 and then 1.0.
                var fileInfo = new FileInfo(sourceFile);
                long totalBytes = fileInfo.Length;
                long totalRead = 0;

                // Both streams are opened for asynchronous I/O with the same 81920-byte size as
                // the copy buffer; FileMode.Create overwrites an existing destination and
                // FileShare.None keeps other handles off it until the copy ends.
                using (var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true))
                using (var destStream = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await sourceStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await destStream.WriteAsync(buffer, 0, read, token);
                        totalRead += read;
                        // An empty source gives totalBytes of zero, so no progress is reported at
                        // all rather than dividing by zero.
                        if (totalBytes > 0) progress?.Report((double)totalRead / totalBytes);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled copy tries to remove the partial destination; a failure to delete is
                // ignored so that the original cancellation, not the delete error, reaches the
                // caller.
                if (File.Exists(destFile))
                {
                    try { File.Delete(destFile); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Asynchronously compress the whole folder (with cancellation and progress feedback)
        /// </summary>
        public static async Task CompressDirectoryAsync(string sourceDir, string zipFilePath, string? password, IProgress<double>? progress, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zipFilePath)!);

            // All files in the tree are listed and their sizes summed before zipping starts,
            // giving the denominator for progress; the list is fixed here, so files added
            // afterwards are not packed.
            var allFiles = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
            long totalBytes = 0;
            foreach (var f in allFiles) totalBytes += new FileInfo(f).Length;

            // Passing the token to Task.Run also stops the work from starting at all if
            // cancellation was already requested.
            await Task.Run(() =>
            {
                long currentBytes = 0;
                // Starting at -1 lets the first chunk report even when it adds less than one
                // percent.
                int lastReportedPercent = -1;

                using (var fileStream = File.Create(zipFilePath))
                using (var zipOutput = new ZipOutputStream(fileStream))
                {
                    // A null or empty password leaves the archive unencrypted.
                    if (!string.IsNullOrEmpty(password))
                        zipOutput.Password = password;

                    zipOutput.SetLevel(0); // Recommend using 0 compression level here, since models are often uncompressible binary files.

                    // One 4 MB buffer is reused for every file in the archive.
                    byte[] buffer = new byte[4 * 1024 * 1024]; // 4MB buffer

                    foreach (var file in allFiles)
                    {
                        token.ThrowIfCancellationRequested();

                        var fileInfo = new FileInfo(file);
                        // Entry names are paths relative to sourceDir with forward slashes, as zip
                        // entry names use, so sourceDir\a\b.bin becomes a/b.bin; the timestamp and
                        // size come from the file on disk.
                        var entry = new ZipEntry(Path.GetRelativePath(sourceDir, file).Replace('\\', '/'))
                        {
                            DateTime = fileInfo.LastWriteTime,
                            Size = fileInfo.Length
                        };

                        zipOutput.PutNextEntry(entry);

                        using (var fileInput = File.OpenRead(file))
                        {
                            int sourceBytes;
                            while ((sourceBytes = fileInput.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested(); // Check for cancellation signals during inner loop
                                zipOutput.Write(buffer, 0, sourceBytes);
                                currentBytes += sourceBytes;

                                if (totalBytes > 0 && progress != null)
                                {
                                    // A report is sent only when the whole percent rises: with 400
                                    // MB in total and 4 MB chunks each chunk adds one percent and
                                    // one report, while smaller chunks are merged until the next
                                    // percent step.
                                    int currentPercent = (int)((currentBytes * 100.0) / totalBytes);
                                    if (currentPercent > lastReportedPercent)
                                    {
                                        progress.Report((double)currentBytes / totalBytes);
                                        lastReportedPercent = currentPercent;
                                    }
                                }
                            }
                        }
                        zipOutput.CloseEntry();
                    }
                    // Empty folders are kept as directory entries.
                    foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories).Where(d => !Directory.EnumerateFileSystemEntries(d).Any()))
                    {
                        // The trailing slash marks the entry as a directory, so an empty folder
                        // such as models/empty comes back as a folder on extraction.
                        zipOutput.PutNextEntry(new ZipEntry(Path.GetRelativePath(sourceDir, dir).Replace('\\', '/') + "/"));
                        zipOutput.CloseEntry();
                    }
                    // Finish writes the zip's closing directory; the using blocks then dispose the
                    // zip stream and the file stream.
                    zipOutput.IsStreamOwner = true;
                    zipOutput.Finish();
                }
            }, token);
        }

        /// <summary>
        /// Asynchronously decompress ZIP to the target folder (with cancellation and progress feedback)
        /// </summary>
        public static async Task ExtractZipAsync(string zipFilePath, string destDir, string? password, IProgress<double>? progress, CancellationToken token)
        {
            await Task.Run(() =>
            {
                // Progress here is measured against the compressed size of the zip file, because
                // the bytes counted are those read from disk, not those written out.
                long totalZipBytes = new FileInfo(zipFilePath).Length;
                long totalReadBytes = 0;
                int lastReportedPercent = -1;

                // An empty destDir means the current working directory; the path is made absolute
                // so the containment check below compares like with like.
                string destRoot = Path.GetFullPath(string.IsNullOrEmpty(destDir) ? "." : destDir);
                // The trailing separator keeps the prefix check exact: without it, a root of
                // C:\out would also accept C:\output\file.txt.
                string destRootWithSeparator = Path.EndsInDirectorySeparator(destRoot)
                    ? destRoot
                    : destRoot + Path.DirectorySeparatorChar;

                using (var fileStream = File.OpenRead(zipFilePath))
                using (var progressStream = new ProgressStream(fileStream, (bytesRead) =>
                {
                    totalReadBytes += bytesRead;
                    if (totalZipBytes > 0 && progress != null)
                    {
                        int currentPercent = (int)((totalReadBytes * 100.0) / totalZipBytes);
                        if (currentPercent > lastReportedPercent)
                        {
                            progress.Report((double)totalReadBytes / totalZipBytes);
                            lastReportedPercent = currentPercent;
                        }
                    }
                }))
                using (var zipInput = new ZipInputStream(progressStream))
                {
                    // The same password used when packing is needed here to decrypt the entries.
                    if (!string.IsNullOrEmpty(password))
                        zipInput.Password = password;

                    byte[] buffer = new byte[4 * 1024 * 1024];
                    ZipEntry entry;

                    while ((entry = zipInput.GetNextEntry()) != null)
                    {
                        token.ThrowIfCancellationRequested();

                        string entryName = entry.Name;
                        // GetFullPath resolves any .. segments in the entry name, so an entry
                        // named ../x.txt under C:\out becomes C:\x.txt and fails the check below.
                        string filePath = Path.GetFullPath(Path.Combine(destRoot, entryName));

                        // The comparison ignores case, matching Windows paths, and an entry that
                        // resolves exactly to the root itself is also allowed.
                        if (!filePath.StartsWith(destRootWithSeparator, StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(filePath, destRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            // Entries resolving outside the destination folder are not extracted
                            continue;
                        }

                        if (entry.IsDirectory)
                        {
                            Directory.CreateDirectory(filePath);
                            continue;
                        }

                        // Parent folders are created for each file because an archive need not
                        // hold separate directory entries.
                        string? dirPath = Path.GetDirectoryName(filePath);
                        if (!string.IsNullOrEmpty(dirPath))
                            Directory.CreateDirectory(dirPath);

                        // File.Create overwrites an existing file of the same name; the inner loop
                        // reads only the current entry's data, until ZipInputStream returns zero
                        // at its end.
                        using (var outStream = File.Create(filePath))
                        {
                            int sourceBytes;
                            while ((sourceBytes = zipInput.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                outStream.Write(buffer, 0, sourceBytes);
                            }
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Pass-through stream that reports the size of each read to a callback; every other member
        /// forwards unchanged to the wrapped stream.
        /// </summary>
        private class ProgressStream : Stream
        {
            private readonly Stream _inner;
            private readonly Action<int> _onRead;

            public ProgressStream(Stream inner, Action<int> onRead)
            {
                _inner = inner;
                _onRead = onRead;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = _inner.Read(buffer, offset, count);
                // The callback also runs for the final zero-byte read, which adds nothing to the
                // total.
                _onRead(read);
                return read;
            }

            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
            {
                int read = await _inner.ReadAsync(buffer, offset, count, token);
                _onRead(read);
                return read;
            }

            public override bool CanRead => _inner.CanRead;
            public override bool CanSeek => _inner.CanSeek;
            public override bool CanWrite => _inner.CanWrite;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => _inner.Position = value; }
            public override void Flush() => _inner.Flush();
            public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
            public override void SetLength(long value) => _inner.SetLength(value);
            public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
        }
    }
}
