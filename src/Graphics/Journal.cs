/*
 * Data records for one profile run: a Journal lists FileChange entries, each with before and after
 * hashes, whether the file existed, and setting values before and as applied.
 */
using System.Collections.Generic;
using System.IO;

namespace ObdeDex.Graphics
{
    public sealed class FileChange
    {
        public string Path;
        public string Format;
        public string OldHash;
        public string NewHash;
        public bool Existed;
        public Dictionary<string, Setting> Before;
        public Dictionary<string, Setting> Applied;
    }
    public sealed class Journal
    {
        public string Id;
        public string Kind;
        public string Profile;
        public string Phase;
        public string RestoreOf;
        public bool Undone;
        public List<FileChange> Files;
    }
}
