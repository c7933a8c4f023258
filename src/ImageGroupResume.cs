/*
 * Keeps a checkpoint of which image groups of one job already have output files on disk, so that a
 * rerun over the same source file can skip those groups. The constructor takes a snapshot of the
 * source file's length and last write time, hashes the job arguments, and stores the checkpoint
 * dictionary back into the arguments under ArgumentKey. BindPlan must run before IsComplete or
 * RecordComplete, because both return early until it has. Each change to the checkpoint is passed
 * to the job's checkpoint callback through Notify.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PdfWorkbench
{
    internal sealed class ImageGroupResume
    {
        internal const string ArgumentKey = "__imageGroupResume";
        private readonly string source;
        private readonly string recordKey;
        private readonly string parameters;
        private readonly string outputSignature;
        private readonly long sourceLength;
        private readonly long sourceWrite;
        private readonly JobContext job;
        private readonly Dictionary<string, object> store;
        private Dictionary<string, object> record;
        private Dictionary<string, object> completed;
        private bool bound;
        internal Action BeforeGroups;

        internal ImageGroupResume(string sourcePath, string operation, IDictionary<string, object> args, JobContext context)
        {
            source = Path.GetFullPath(sourcePath); job = context;
            var info = new FileInfo(source); info.Refresh(); if (!info.Exists) throw new FileNotFoundException("找不到需要处理的源文件。", source);
            sourceLength = info.Length; sourceWrite = info.LastWriteTimeUtc.Ticks;
            // The path is upper-cased so that two spellings of the same path that differ only in
            // letter case share one record; the operation name keeps records for different
            // operations apart.
            recordKey = operation + "\n" + source.ToUpperInvariant();
            // Canonical drops top-level keys that start with "__" (including ArgumentKey itself)
            // and the path, output and password keys, and sorts the rest. The hash therefore
            // changes only when a setting that shapes the output changes, and not when the keys
            // come in a different order.
            parameters = Hash(Serializer().Serialize(Canonical(args, true)));
            outputSignature = context.ImageGroupOutputSignature ?? "";
            // AsDictionary returns a copy, or an empty dictionary if the stored value is not a
            // string-keyed dictionary. Writing it back on the next line makes the arguments hold
            // the very instance that later steps change.
            object raw; store = args.TryGetValue(ArgumentKey, out raw) ? AsDictionary(raw) : new Dictionary<string, object>();
            args[ArgumentKey] = store;
        }

        internal void BindPlan(object plan)
        {
            // The signature ties the record to the operation and path, the source size and
            // timestamp, the parameter hash, the output signature and the serialized plan. If any
            // of these differs, the earlier completions no longer apply.
            string signature = Hash(recordKey + "\n" + sourceLength + "\n" + sourceWrite + "\n" + parameters + "\n" + outputSignature + "\n" + Serializer().Serialize(Canonical(plan, false)));
            object rawRecord; record = store.TryGetValue(recordKey, out rawRecord) ? AsDictionary(rawRecord) : new Dictionary<string, object>();
            object currentSignature;
            // A missing or different signature replaces the whole record with one whose group map
            // is empty, which discards every earlier completion for this key.
            if (!record.TryGetValue("signature", out currentSignature) ||
                !string.Equals(Convert.ToString(currentSignature, CultureInfo.InvariantCulture), signature, StringComparison.Ordinal))
                record = new Dictionary<string, object>()
                {
                    { "signature", signature }, { "source", source }, { "length", sourceLength },
                    { "writeUtc", sourceWrite }, { "groups", new Dictionary<string, object>() }
                };
            object rawCompleted; completed = record.TryGetValue("groups", out rawCompleted) ? AsDictionary(rawCompleted) : new Dictionary<string, object>();
            // completed is a copy, so it is put back into record, and record is put back into
            // store. After that, changes made through completed show up in the store that Notify
            // passes on.
            record["groups"] = completed; store[recordKey] = record; bound = true; Notify();
        }

        /// <summary>
        /// Returns true only when the stored path, length and write ticks still match an existing
        /// file that is not a reparse point. Every other result falls through to removing the stale
        /// entry.
        /// </summary>
        internal bool IsComplete(int group)
        {
            if (!bound || !SourceUnchanged()) return false;
            object raw; string key = group.ToString(CultureInfo.InvariantCulture);
            if (!completed.TryGetValue(key, out raw)) return false;
            // A malformed entry or a file system error counts as not complete. It does not fail
            // the job.
            try
            {
                var item = AsDictionary(raw); object rawPath, rawLength, rawWrite;
                if (!item.TryGetValue("path", out rawPath) || !item.TryGetValue("length", out rawLength) || !item.TryGetValue("writeUtc", out rawWrite)) return false;
                var output = new FileInfo(Convert.ToString(rawPath, CultureInfo.InvariantCulture));
                output.Refresh();
                if (output.Exists && (output.Attributes & FileAttributes.ReparsePoint) == 0 &&
                    output.Length == Convert.ToInt64(rawLength, CultureInfo.InvariantCulture) &&
                    output.LastWriteTimeUtc.Ticks == Convert.ToInt64(rawWrite, CultureInfo.InvariantCulture)) return true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
            catch (OverflowException) { }
            // Only reached for an entry that exists but is stale or unreadable. Removing it means
            // the next call does not check the file again.
            completed.Remove(key); Notify(); return false;
        }

        internal void SkippedOutput()
        {
            if (job.ImageGroupSkippedOutput != null) job.ImageGroupSkippedOutput();
        }

        internal void RecordComplete(int group, string generated)
        {
            if (!bound || !SourceUnchanged()) return;
            // The job can map the generated file to the path where it was finally published. That
            // published path is the one recorded and checked later.
            string published = job.PublishedOutputPath == null ? generated : job.PublishedOutputPath(generated);
            if (string.IsNullOrWhiteSpace(published)) return;
            try
            {
                var output = new FileInfo(Path.GetFullPath(published)); output.Refresh();
                // Missing, empty or reparse-point outputs are not recorded, so the group is
                // processed again on the next run.
                if (!output.Exists || output.Length <= 0 || (output.Attributes & FileAttributes.ReparsePoint) != 0) return;
                completed[group.ToString(CultureInfo.InvariantCulture)] = new Dictionary<string, object>()
                { { "path", output.FullName }, { "length", output.Length }, { "writeUtc", output.LastWriteTimeUtc.Ticks } };
                Notify();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Compares against the snapshot taken in the constructor. Any change to the source, or any
        /// error while checking it, turns off both skipping and recording.
        /// </summary>
        private bool SourceUnchanged()
        {
            try
            {
                var info = new FileInfo(source); info.Refresh();
                return info.Exists && info.Length == sourceLength && info.LastWriteTimeUtc.Ticks == sourceWrite;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private void Notify() { if (job.ImageGroupCheckpoint != null) job.ImageGroupCheckpoint(store); }

        /// <summary>
        /// Replaces the target's checkpoint with the source's checkpoint value, and does nothing
        /// when the source has none.
        /// </summary>
        internal static void CopyCheckpoint(IDictionary<string, object> from, IDictionary<string, object> to)
        {
            object value; if (from != null && from.TryGetValue(ArgumentKey, out value)) to[ArgumentKey] = value;
        }

        /// <summary>
        /// Merges top-level records one by one, and the source wins on a key clash. Because each
        /// record key is the operation plus the path, records for different files stay side by
        /// side.
        /// </summary>
        internal static void MergeCheckpoint(IDictionary<string, object> from, IDictionary<string, object> to)
        {
            object value; if (from == null || !from.TryGetValue(ArgumentKey, out value)) return;
            object targetValue; var target = to.TryGetValue(ArgumentKey, out targetValue) ? AsDictionary(targetValue) : new Dictionary<string, object>();
            foreach (var pair in AsDictionary(value)) target[pair.Key] = pair.Value;
            to[ArgumentKey] = target;
        }

        /// <summary>
        /// Makes a shallow copy with ordinal key comparison, so changing the result does not touch
        /// the input.
        /// </summary>
        private static Dictionary<string, object> AsDictionary(object value)
        {
            var dictionary = value as IDictionary<string, object>; if (dictionary != null) return new Dictionary<string, object>(dictionary, StringComparer.Ordinal);
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Builds an order-independent form for hashing: dictionaries become ordinally sorted
        /// dictionaries, and sequences other than strings become lists. The key filter applies only
        /// at the top level, because the recursive calls pass false.
        /// </summary>
        private static object Canonical(object value, bool parameters)
        {
            var source = value as IDictionary<string, object>;
            if (source != null)
            {
                var data = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var pair in source)
                {
                    if (parameters && (pair.Key.StartsWith("__", StringComparison.Ordinal) || new[] { "path", "paths", "outputDirectory", "password", "passwordByFile", "workbenchOutputScope" }.Contains(pair.Key))) continue;
                    data[pair.Key] = Canonical(pair.Value, false);
                }
                return data;
            }
            var sequence = value as IEnumerable;
            if (sequence != null && !(value is string))
            {
                var values = new List<object>();
                foreach (var item in sequence) values.Add(Canonical(item, false));
                return values;
            }
            return value;
        }

        private static string Hash(string value)
        {
            // Returns the SHA-256 of the UTF-8 bytes as 64 upper-case hex characters, with the
            // dashes that BitConverter inserts removed.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 33554432, RecursionLimit = 128 }; }
    }
}
