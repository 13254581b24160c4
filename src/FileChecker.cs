/*
 * Reads a recent-list entry's file on disk and regenerates its cached thumbnail when needed.
 * RefreshAsync runs this check on a thread-pool thread and hands the single result to
 * RecentStore.UpdateInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ZwRecentFiles
{
    internal class FileCheckResult
    {
        public string FilePath;
        public bool Exists;
        public long Size;
        public DateTime LastWrite;
    }

    internal static class FileChecker
    {
        /// <summary>
        /// A thumbnail is extracted only when the file exists and either its write time differs
        /// from the entry's stored LastWrite or ThumbStore holds none. Any exception marks the file
        /// as missing, although Size and LastWrite may already be set.
        /// </summary>
        public static FileCheckResult Check(RecentEntry e)
        {
            var r = new FileCheckResult { FilePath = e.FilePath };
            try
            {
                var fi = new FileInfo(e.FilePath);
                r.Exists = fi.Exists;
                if (r.Exists)
                {
                    r.Size = fi.Length;
                    r.LastWrite = fi.LastWriteTime;

                    // miniatura cache'owana na dysku leci tylko gdy plik się zmienił
                    // albo gdy jej jeszcze nie ma
                    if (r.LastWrite != e.LastWrite || !ThumbStore.Has(e.FilePath))
                    {
                        var thumb = CadThumbnail.Load(e.FilePath);
                        if (thumb != null) ThumbStore.Save(e.FilePath, thumb);
                    }
                }
            }
            catch { r.Exists = false; }
            return r;
        }

        /// <summary>
        /// Re-check + thumbnail w osobnym wątku (UI nie zamrożony).
        /// </summary>
        public static void RefreshAsync(string path)
        {
            // Runs in the background with every exception swallowed. The entry is looked up again
            // by path, and when Find returns null nothing is checked or stored.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var entry = RecentStore.Find(path);
                    if (entry == null) return;
                    RecentStore.UpdateInfo(new List<FileCheckResult> { Check(entry) });
                }
                catch { }
            });
        }
    }
}
