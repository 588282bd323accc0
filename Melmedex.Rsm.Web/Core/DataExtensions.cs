/*
 * Extension predicates that classify an IWebResult by its outcome and detail fields, and a
 * FileSearchDefinition by its tag. Every tag check funnels into TagMatches, which treats a missing
 * tag as the "normal" tag.
 */
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;

namespace Melmedex.Rsm.Web.Core
{
    public static class DataExtensions
    {
        public static bool Successful(this IWebResult webResult)
        {
            return webResult.Outcome == ServiceCallOutcome.Success;
        }

        /// <summary>
        /// Failure and Exception both count as failed, while Cancelled counts as neither failed nor
        /// successful.
        /// </summary>
        public static bool Failed(this IWebResult webResult)
        {
            return webResult.Outcome == ServiceCallOutcome.Failure || webResult.Outcome == ServiceCallOutcome.Exception;
        }

        public static bool Cancelled(this IWebResult webResult)
        {
            return webResult.Outcome == ServiceCallOutcome.Cancelled;
        }

        /// <summary>
        /// Null and empty both count as absent, so an empty stack trace reads as none.
        /// </summary>
        public static bool ContainsStackTrace(this IWebResult webResult)
        {
            return !string.IsNullOrEmpty(webResult.StackTrace);
        }

        public static bool ContainsFailureMessage(this IWebResult webResult)
        {
            return !string.IsNullOrEmpty(webResult.FailureMessage);
        }

        public static bool HasTag(this FileSearchDefinition fileDefinition)
        {
            return !string.IsNullOrEmpty(fileDefinition.Tag);
        }

        public static bool IsExclude(this FileSearchDefinition fileDefinition)
        {
            return fileDefinition.TagMatches("exclude");
        }

        public static bool IsTranscriptFile(this FileSearchDefinition fileDefinition)
        {
            return fileDefinition.TagMatches("transcript");
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, so a Tag of "Transcript" does not match
        /// "transcript". A null or empty Tag matches only "normal", and so does the literal Tag
        /// "normal".
        /// </summary>
        public static bool TagMatches(this FileSearchDefinition fileDefinition, string expectedTag)
        {
            if (string.IsNullOrEmpty(fileDefinition.Tag) && expectedTag == "normal")
            {
                return true;
            }
            return fileDefinition.HasTag() && fileDefinition.Tag.Equals(expectedTag);
        }
    }
}
