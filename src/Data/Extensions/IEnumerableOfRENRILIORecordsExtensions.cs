/*
 * Validation checks over a sequence of records, each returning true on success. The three that
 * take a StringBuilder append a message to it when they fail, so a caller can run them into one
 * builder and report every problem together. Each check enumerates the sequence more than once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENRILIO.CoreLib.Data.Extensions
{
    public static class IEnumerableOfRENRILIORecordsExtensions
    {
        /// <summary>
        /// Collapses the Ids into a set and compares sizes. Ids 1, 2, 2 give a set of two against
        /// three records, so the result is false; an empty sequence gives 0 against 0, so true.
        /// </summary>
        public static bool CheckNoDoubledIds(
            this IEnumerable<RENRILIORecord> records)
            => records.Select(rec => rec.Id).ToHashSet().Count() == records.Count();
        /// <summary>
        /// Each record appends its own problems, and a missing header is not reported. The result
        /// looks at the whole builder, so text left by an earlier check also makes this false.
        /// </summary>
        public static bool CheckRecords(
            this IEnumerable<RENRILIORecord> records,
            StringBuilder errors)
        {
            foreach (var r in records)
                r.Check(errors, errorOnNoHeader: false);
            return errors.Length == 0;
        }
        /// <summary>
        /// A record counts as a header when its HeaderId equals its own Id, and one such record
        /// fails the check.
        /// </summary>
        public static bool CheckNoHeaders(this IEnumerable<RENRILIORecord> records, StringBuilder errors)
        {
            bool err = records.Where(r => r.HeaderId == r.Id).Any();
            if (err)
                errors.AppendLine("records must not contains header elements; ");
            return err is false;
        }

        /// <summary>
        /// Each distinct HeaderId and each non-null ParentId must match the Id of some record in
        /// the same sequence. For example, a record with ParentId 7 fails unless a record with Id 7
        /// is present.
        /// </summary>
        public static bool CheckTreeStructure(
            this IEnumerable<RENRILIORecord> records,
            StringBuilder errors)
        {
            var headers = records
                .Select(r => r.HeaderId)
                .Distinct()
                .ToList();
            var parents = records
                .Where(r => r.ParentId.HasValue)
                .Select(r => r.ParentId.Value)
                .Distinct()
                .ToList();
            var ids = records
                .Select(r => r.Id)
                .ToList();

            var undefinedHeaders = headers.Except(ids).ToList();
            var undefinedParents = parents.Except(ids).ToList();

            bool err = undefinedHeaders.Any() || undefinedParents.Any();
            if (err)
                errors.AppendLine("records collection must form a tree structure; ");
            return err is false;
        }
    }
}
