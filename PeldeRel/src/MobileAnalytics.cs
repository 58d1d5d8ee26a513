/*
 * Sends App Center analytics events for page navigation, missing images and group detail page
 * problems, each as a named event with string properties. Each method converts its arguments to
 * strings inside a try block and discards any exception, so a failure to build or send an event
 * never reaches the caller. The methods are static and share no state.
 */
using Microsoft.AppCenter.Analytics;
using System;
using System.Collections.Generic;

namespace PeldeRel
{
    public class MobileAnalytics
    {
        public static void TrackNavigation(string pageName)
        {
            try
            {
                Analytics.TrackEvent("Navigation", new Dictionary<string, string>
                {
                    {"Page", pageName}
                });
            }
            catch(Exception)
            {
            }
        }

        public static void TrackImageNotFound(string imageType, Guid referenceId, Guid imageId, DateTime dateModified)
        {
            try
            {
                // The modification date is sent as a 24-hour timestamp with milliseconds.
                Analytics.TrackEvent("ImageNotFound", new Dictionary<string, string>
                    {
                        {"ImageType", imageType },
                        {"ReferenceId", referenceId.ToString() },
                        {"ImageId", imageId.ToString() },
                        {"ImageDateModified", dateModified.ToString("yyyy-MM-dd HH:mm:ss.fff") },
                    });
            }
            catch (Exception)
            {
            }
        }

        public static void TrackGroupDetailPageIssue(string issueType, Guid groupId, Guid referenceId)
        {
            try
            {
                // Reported under the "SyncIssue" event name, with referenceId stored under one key
                // whether it holds a family or a person id.
                Analytics.TrackEvent("SyncIssue", new Dictionary<string, string>
                {
                    {"Issue Type", issueType },
                    {"GroupId", groupId.ToString() },
                    {"FamilyId or PersonId", referenceId.ToString() },
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
