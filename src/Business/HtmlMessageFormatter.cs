/*
 * Builds the HTML fragments, stylesheet and mail messages for newsfeed e-mail notifications. Story
 * and comment renderers emit nested tables that point to pictures by content ids of the form
 * objectimage<id>. They record those ids in a list supplied by the caller and keep each id only
 * once. Follow messages read an HTML template embedded in the entry assembly, fill it with
 * HTML-encoded names, and can attach an image as a linked resource with content id image1. Footer
 * builders add recipient and opt-out text, and a private helper strips bracketed mention markup
 * from text before it is encoded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Net;
using System.Net.Mime;
using System.Net.Mail;
using System.Diagnostics;

using Melretro.Newsfeed.Service.Business;
using Melretro.Newsfeed.Service.Helpers;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Helpers.LinkHelper;

namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// This static class will create html formatted for a news story
    /// notification.
    /// </summary>
    public static class HtmlMessageFormatter
    {
        /// <summary>
        /// styles used by the newsfeed
        /// </summary>
        const string HTML_STYLE = "<style>" +
                @"body { overflow: auto; overflow-x: hidden; } " +
                @".notification { font-family: arial; font-size: 11px; } " +
                @".hideblock { display: none; } " +
                @"#storyblock { width: 100%; font-family: Arial; font-size: 11px; } " +
                @".row { background-color: #EDEFF4; border-bottom: 1px solid #E5EAF1; unicode-bidi: normal; } " +
                "#feedmorerowcell { " +
                 "background-color: #EDEFF4; border: 1px solid #E5EAF1; padding: 5px 5px 5px 5px; vertical-align: middle; " +
                 "text-align: center; font-size: 12px; height: 25px; " +
                "} " +
                @".sortlinkactive { color: #3b5998; font-weight: normal; } " +
                @".sortlinkready { color: #000; font-weight: bold; } " +
                @".dditem { background-color: #fff; text-align: left; color: #000; padding: 0px 0px 0px 0px; margin:  0px 0px 0px 0px; } " +
                @".ddm { padding: 4px 4px 4px 4px; } " +
                @".dditemhover { background-color: #3b5998; text-align: left; color: #fff; } " +
                @".ddcheck { width: 16px; height: 16px; display: none; } " +
                @".namelink { color: #3b5998; font-weight: bold; } " +
                @".agelink { color: #999; } " +
                @".agelabel { color: #999; } " +
                @".footer { color: #999; } " +
                @".actionlink { color: #6d84b4; display: inline; } " +
                @".hoverlinkactive { text-decoration: underline; } " +
                ".commentbox { "+
                "color: #777; text-align: left; border: 1px solid #b4bbcd; overflow: hidden; width: 380px; font-family: Arial; font-size: 11px; line-height: 12px; "+
                "padding-top: 5px;  "+
                "padding-left: 5px; "+
                "margin: 3px 3px 3px 3px; "+
                "height: 16px; "+
                "display: block;  "+
                "}  " +
                @".commentboxactive { color: Black; } " +
                @".commentboxsmallactive { color: Black; border-color: Orange; } " +
                @".actionbutton { background-color: rgb(255, 146, 13); border-style: solid; border-width: 1px; border-color: rgb(222, 110, 0); color: #fff; font-size: 13px; font-weight: bold; text-align: center; vertical-align: middle; margin-bottom: 3px; margin-right: 3px; } " +
                @".appicon { width: 12px; height: 12px; }" +
                "</style>";

        /// <summary>
        /// Create the stylesheet for the page.
        /// </summary>
        /// <param name="notification"></param>
        /// <returns></returns>
        public static string GetStyle(Notification notification)
        {
            // The notification argument is not read, so every caller gets the same constant
            // stylesheet. Its class names, such as notification, row, namelink, agelink, agelabel,
            // footer, actionlink and hideblock, are the ones the render methods write.
            return HTML_STYLE;
        }

        /// <summary>
        /// Render a user's profile block with name and e-mail address.
        /// </summary>
        public static string RenderProfile(string name, string email)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("<table class=\"notification\" style=\"border-top: 2px solid #c9c9c9; border-bottom: 2px solid #c9c9c9;\" >");
            builder.Append("  <tr style=\"margin-top:-2px;\">");
            // The picture is referenced by content id image1, the same id GetFollowMessage gives
            // its linked image resource. The name is HTML-encoded for both the alt text and the
            // visible label.
            builder.AppendFormat("<td style=\"vertical-align: top; width: 50px;\"><img alt=\"{0}\" src=\"cid:image1\" width=\"45\" height=\"45\" border=\"0\" /></td>", WebUtility.HtmlEncode(name));
            builder.Append("      <td style=\"vertical-align: top; width: 390px;\">");
            builder.Append("          <table class=\"notification\" style=\"width: 100%;\">");
            builder.AppendFormat("        <tr><td><span class=\"namelink\" >{0}</span></td></tr>", WebUtility.HtmlEncode(name));
            // The address is HTML-encoded once and used twice, inside the mailto href and as the
            // link text.
            builder.AppendFormat("        <tr><td><a href=\"mailto:{0}\">{0}</a></td></tr>", WebUtility.HtmlEncode(email));
            builder.Append("          </table>");
            builder.Append("</table>");

            return builder.ToString();
        }

        /// <summary>
        /// Render a profile change description followed by a list of the changes.
        /// </summary>
        public static string RenderProfileChange(string description, string changeData)
        {
            // The description seeds the builder and is copied as given, followed by a bulleted
            // list built from changeData.
            StringBuilder builder = new StringBuilder(description);

            // The split is on '\n' only, so "a\nb" gives two list items and a trailing newline
            // gives a final empty item. With "\r\n" line ends, each item keeps its '\r'.
            string[] changes = changeData.Split('\n');
            if (changes.Length > 0)
            {
                builder.Append("<ul>");
                foreach (string change in changes)
                {
                    builder.AppendFormat("<li>{0}</li>", change);
                }
                builder.Append("</ul>");
            }

            return builder.ToString();
        }

        /// <summary>
        /// This method creates the HEAD and BODY blocks used by the news category notification html
        /// </summary>
        /// <param name="story"></param>
        /// <returns></returns>
        public static string RenderStory(int recipientId, Story story, List<int> images, string heading)
        {
            StringBuilder builder = new StringBuilder();

            int numComments = story.NumberComments;
            int numUpdates = story.NumberUpdates;
            // numRemaining adds comments and updates. It is compared against
            // MIN_COMMENTS_TO_DISPLAY to decide whether the summary row is written. The counts
            // come from NumberComments and NumberUpdates, not from the size of the Comments
            // collection.
            int numRemaining = numComments+numUpdates;
            // story.Likes must be non-null, because its Length is read directly.
            int numLikes = story.Likes.Length;
            const int MIN_COMMENTS_TO_DISPLAY = 3;

            // images gathers the user and application ids whose pictures this markup refers to as
            // cid:objectimage<id>. A null list turns collection off, and the Contains checks keep
            // each id once.
            if (images != null && !images.Contains(story.FromUserId))
                images.Add(story.FromUserId);

            // An ApplicationId of 0 means no application: no id is recorded here and no
            // application icon is rendered below.
            if (story.ApplicationId != 0 && images != null && !images.Contains(story.ApplicationId))
                images.Add(story.ApplicationId);

            builder.AppendFormat("<div class='notification' style='text-align: left;'>{0}</div>", heading);
            
            // The table id joins "storyblock" and CommentId, for example storyblock42. The same
            // CommentId is passed to RenderComment as storyid for its row class names.
            builder.Append("<table class=\"notification\" id=\"storyblock" + story.CommentId + "\" style=\"border-top: 1px solid #e9e9e9; border-bottom: 1px solid #e9e9e9;\" >");
            builder.Append("  <tr>");
            builder.Append("      <td style=\"vertical-align: top; width: 50px;\"><img alt=\"" + WebUtility.HtmlEncode(story.FromUserName) + "\" src=\"cid:objectimage" + story.FromUserId + "\" width=\"50\" height=\"50\" /></td>");
            builder.Append("      <td style=\"vertical-align: top; width: 390px;\">");
            builder.Append("          <table class=\"notification\" style=\"width: 100%;\">");
            builder.Append("              <tr><td><span class=\"namelink\" >" + WebUtility.HtmlEncode(story.FromUserName) + "</span></td></tr>");
            // Mention markup is stripped before HTML-encoding, so "@[7:Ann]" in the text appears
            // as "Ann".
            builder.Append("              <tr><td><span>" + WebUtility.HtmlEncode(RemoveBracketedMentions(story.Text)) + "</span></td></tr>");
            builder.Append("              <tr><td>");
            if (story.ApplicationId != 0)
            {
                builder.Append("                      <img src=\"cid:objectimage" + story.ApplicationId + "\" width=\"12\" height=\"12\" /> ");
            }
            // The data attribute holds UTCPublished in its default string form, while the visible
            // text uses local time. For example, 13:05 local on the 21st of March shows as "March
            // 21st at 1:05 PM".
            builder.Append("                      <span class=\"agelink\" data=\"" + story.UTCPublished + "\">" + GetDisplayTime(story.UTCPublished.ToLocalTime()) + "</span>");
            builder.Append("              </td></tr>");
            
            //likes row
            if (numLikes > 0)
            {
                builder.Append("<tr class=\"row\"><td style=\"padding-left: 5px; padding-top: 5px; padding-bottom: 5px;\">");
                // Chooses singular or plural: 1 gives "1 person likes this." and 3 gives "3 people
                // like this."
                builder.AppendFormat("{0} {1} this.</td></tr>", numLikes, numLikes == 1 ? "person likes" : "people like");
            }

            // The comment section needs both a positive comment-plus-update count and a non-null
            // Comments collection.
            if (numRemaining > 0 && story.Comments != null)
            {
                // comment link
                if (numRemaining > MIN_COMMENTS_TO_DISPLAY)
                {
                    // The summary row appears only with more than 3 entries. For example, 2
                    // comments and 2 updates make 4 and give "Comments (2) · Updates (2)". With 3
                    // or fewer, the comments follow with no summary row.
                    builder.Append("<tr id=\"itemsgroup" + story.CommentId + "\" class=\"row\"><td style=\"padding-left: 5px; padding-top: 5px; padding-bottom: 5px;\">");
                    
                    if (numComments > 0)
                    {
                        builder.Append("<span class=\"actionlink\">Comments (" + numComments + ")</span>");
                        // The middle-dot separator is written only when both counts are positive,
                        // so a story with only updates shows just "Updates (n)".
                        if (numUpdates > 0)
                            builder.Append(" &middot; ");
                    }
                    if (numUpdates > 0)
                    {
                        builder.Append("<span class=\"actionlink\">Updates (" + numUpdates + ")</span>");
                    }

                    builder.Append("</td></tr>");
                }

                //comments rows
                foreach (StoryComment comment in story.Comments)
                {
                    // Every comment in the collection is rendered visible (hide is false). Each
                    // call gets the same images list, so commenter ids are collected too.
                    builder.Append(RenderComment(recipientId, story.CommentId, comment, false, images));
                }
            }

            // Closes the inner table and the content cell, adds a 25px spacer cell, then closes
            // the outer row and table that were opened above.
            builder.Append("          </table>");
            builder.Append("      </td>");
            builder.Append("      <td style=\"vertical-align: top; width: 25px;\">&nbsp;</td>");
            builder.Append("  </tr>");
            builder.Append("</table>");

            return builder.ToString();
        }

        /// <summary>
        /// Puts a heading div above a single comment row. The heading is inserted as given, and the
        /// row markup is a bare tr element.
        /// </summary>
        public static string RenderComment(int recipientId, int storyid, StoryComment comment, bool hide, List<int> images, string heading)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendFormat("<div class=\"notification\" style=\"text-align: left; width: 100%;\">{0}</div>", heading);
            builder.Append(RenderComment(recipientId, storyid, comment, hide, images));

            return builder.ToString();
        }
        
        /// <summary>
        /// Produces one table row for a comment, and its classes link it to its story. For example,
        /// storyid 42, a Comment activity and hide true give "row itemfor42 commentfor42
        /// hideblock". The stylesheet defines hideblock as display: none.
        /// </summary>
        private static string RenderComment(int recipientId, int storyid, StoryComment comment, bool hide, List<int> images)
        {
            StringBuilder builder = new StringBuilder();

            // comment.Likes must be non-null. Math.Max with 0 leaves the count unchanged, since an
            // array length is never negative.
            int numLikes = Math.Max(comment.Likes.Length, 0);

            if (images != null && !images.Contains(comment.FromUserId))
                images.Add(comment.FromUserId);

            // Any activity other than ActivityType.Comment gets the "updatefor" class.
            string commentType = (comment.Activity == ActivityType.Comment ? "commentfor" : "updatefor") + storyid;
            
            builder.Append("<tr class=\"row itemfor" + storyid + " " + commentType + " " + (hide ? "hideblock":"") + "\">");
            builder.Append("  <td style=\"border-bottom: 1px solid #E5EAF1;\">");
            builder.Append("      <table class=\"notification\" >");
            // The picture cell spans three rows. Its content id objectimage<FromUserId> matches
            // the id added to images above.
            builder.Append("          <tr><td rowspan=\"3\" style=\"vertical-align: top;\"><img alt=\"" + WebUtility.HtmlEncode(comment.FromUserName) + "\" src=\"cid:objectimage" + comment.FromUserId + "\" width=\"32\" height=\"32\" /></td></tr>");
            builder.Append("          <tr><td><span class=\"namelink\">" + WebUtility.HtmlEncode(comment.FromUserName) + "</span> <span>" + WebUtility.HtmlEncode(RemoveBracketedMentions(comment.Text)) + "</span></td></tr>");
            builder.Append("          <tr><td>");
            // Follows the story convention: the UTC value goes in the data attribute and local
            // time is displayed.
            builder.Append("                  <span class=\"agelabel\" data=\"" + comment.UTCPublished + "\">" + GetDisplayTime(comment.UTCPublished.ToLocalTime()) + "</span> ");
            if (numLikes > 0)
            {
                // The like count follows the time after a middle dot, for example "· 2 people like
                // this."
                builder.AppendFormat("&middot; <span class=\"agelabel\">{0} {1} this.</span>",numLikes,numLikes == 1? "person likes" : "people like");
            }
            builder.Append("          </td></tr>");
            builder.Append("      </table>");
            builder.Append("  </td>");
            builder.Append("</tr>");

            return builder.ToString();
        }
        
        /// <summary>
        /// Build a formatted time string.
        /// </summary>
        /// <param name="time">The local date/time to format.</param>
        /// <returns>A date/time string formatted as "<month> <day as 12th> at <12-hour am/pm time>".</returns>
        private static string GetDisplayTime(DateTime time)
        {
            // Joins the month name, the ordinal day and the 12-hour time. A local time of 9:05 on
            // the 2nd of June gives "June 2nd at 9:05 AM".
            string timeRender = GetTimeOfDay(time);

            return GetMonth(time)+" "+GetDayOfMonth(time)+" at "+timeRender;
        }

        /// <summary>
        /// Build a formatted 12-hour am/pm time string.
        /// </summary>
        /// <param name="time">The local date/time to format.</param>
        /// <returns>A time string in 12-hour am/pm format.</returns>
        private static string GetTimeOfDay(DateTime time)
        {
            // Hours above 11 become PM and lose 12, then 0 becomes 12. So hour 0 gives "12:xx AM",
            // 12 gives "12:xx PM" and 13 gives "1:xx PM".
            int hour = time.Hour;
            string timeOfDay = "AM";
            
            if (hour > 11)
            {
                hour -= 12;
                timeOfDay = "PM";
            }
            if (hour == 0)
                hour = 12;

            // Minutes are zero-padded to two digits but the hour is not, so 9:05 renders as "9:05
            // AM".
            int displayMinutes = time.Minute;
            return hour+":"+(displayMinutes < 10 ? "0"+displayMinutes.ToString() : displayMinutes.ToString())+" "+timeOfDay;
        }

        /// <summary>
        /// Index 0 is January. GetMonth subtracts one from DateTime.Month, which runs from 1 to 12,
        /// so the index always falls within the array.
        /// </summary>
        static readonly string[] MONTHS = new string[]{"January","February","March","April","May","June","July","August","September","October","November","December"};
        /// <summary>
        /// Get the month in human readable form.
        /// </summary>
        private static string GetMonth(DateTime time)
        {
            return MONTHS[time.Month-1];
        }

        /// <summary>
        /// Get a human readable form of the day of the month.
        /// </summary>
        private static string GetDayOfMonth(DateTime time)
        {
            // Only 1, 21 and 31 get "st", 2 and 22 get "nd", and 3 and 23 get "rd". Every other
            // day, including 11, 12 and 13, gets "th".
            int day = time.Day;
            if (day == 1 || day == 21 || day == 31)
                return day + "st";
            if (day == 2 || day == 22)
                return day + "nd";
            if (day == 3 || day == 23)
                return day + "rd";
            return day + "th";
        }

        /// <summary>
        /// Builds the mail for following a directory object and returns null when the template is
        /// missing or empty. Otherwise the message has a plain-text Body plus an HTML alternate
        /// view encoded with Encoding.Unicode (UTF-16).
        /// </summary>
        public static MailMessage GetFollowMessage(User follower, IDirectoryObject followee, ImageData image)
        {
            var body = GetFollowNotification(follower, followee);
            if (string.IsNullOrEmpty(body))
                return null;
            MailMessage msg = new MailMessage();
            msg.Subject = string.Format("{0} is following {1}", follower.Alias, followee.Alias);
            msg.Body = string.Format("{0} is now following {1} (Melretro Newsfeed).", follower.Alias, followee.Alias);
            AlternateView htmlView = AlternateView.CreateAlternateViewFromString(body, Encoding.Unicode, "text/html");
            msg.AlternateViews.Add(htmlView);
            // The optional image is embedded as a Base64 linked resource with content id image1,
            // so HTML that refers to cid:image1 shows it. Its MIME type comes from GetMimeType.
            if (image != null)
            {
                //Create all image as linked resources
                string mimeType = GetMimeType(image.ImageType);
                LinkedResource res = new LinkedResource(new MemoryStream(image.Data), mimeType);
                res.TransferEncoding = TransferEncoding.Base64;
                res.ContentId = ("image1");
                htmlView.LinkedResources.Add(res);

            }
            return msg;
        }

        /// <summary>
        /// Fills template placeholders {0} follower alias, {1} follower name and {2} followee
        /// alias, each HTML-encoded. string.Format reads braces as placeholders, so any literal
        /// brace in the template must be doubled or Format throws a FormatException.
        /// </summary>
        public static string GetFollowNotification(User follower, IDirectoryObject followee)
        {
            var resourceName = "Melretro.Newsfeed.Service.Resources.FollowOwnedObjectNotification.html";
            var bodyTemplate = GetStringResource(resourceName);
            if (string.IsNullOrEmpty(bodyTemplate))
                return null;
            return string.Format(bodyTemplate, WebUtility.HtmlEncode(follower.Alias), WebUtility.HtmlEncode(follower.Name), WebUtility.HtmlEncode(followee.Alias));
        }

        /// <summary>
        /// Variant for being followed directly. It uses the FollowNotification template, the same
        /// null result on a missing template and the same image handling.
        /// </summary>
        public static MailMessage GetFollowMessage(User follower, ImageData image)
        {
            var body = GetFollowNotification(follower);
            if (string.IsNullOrEmpty(body))
                return null;
            MailMessage msg = new MailMessage();
            msg.Subject = string.Format("{0} is following you", follower.Alias);
            msg.Body = string.Format("{0} is now following you (Melretro New Feed).", follower.Alias);
            AlternateView htmlView = AlternateView.CreateAlternateViewFromString(body, Encoding.Unicode, "text/html");
            msg.AlternateViews.Add(htmlView);
            if (image != null)
            {
                //Create all image as linked resources
                string mimeType = GetMimeType(image.ImageType);
                LinkedResource res = new LinkedResource(new MemoryStream(image.Data), mimeType);
                res.TransferEncoding = TransferEncoding.Base64;
                res.ContentId = ("image1");
                htmlView.LinkedResources.Add(res);

            }
            return msg;
        }

        internal static string GetFollowNotification(User follower)
        {
            var resourceName = "Melretro.Newsfeed.Service.Resources.FollowNotification.html";
            var bodyTemplate = GetStringResource(resourceName);
            if (string.IsNullOrEmpty(bodyTemplate))
                return null;
            // This template takes only {0}, the follower alias, and {1}, the follower name, both
            // HTML-encoded.
            return string.Format(bodyTemplate, WebUtility.HtmlEncode(follower.Alias), WebUtility.HtmlEncode(follower.Name));
        }

        internal static string GetMimeType(ImageType imageType)
        {
            // Any image type other than the four listed falls back to application/octet-stream.
            switch (imageType)
            {
                case ImageType.Gif:
                    return "image/gif";
                case ImageType.Bitmap:
                    return "image/bmp";
                case ImageType.Jpeg:
                    return "image/jpeg";
                case ImageType.Png:
                    return "image/png";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>
        /// Loads an embedded resource from ENTRY and decodes its bytes as UTF-8. Any exception is
        /// swallowed and null is returned, including the one thrown when a missing name yields a
        /// null stream. The follow builders treat null as "no message".
        /// </summary>
        internal static string GetStringResource(string resourceName)
        {
            try
            {
                using (Stream resource = ENTRY.GetManifestResourceStream(resourceName))
                {
                    byte[] data = new byte[resource.Length];
                    resource.Read(data, 0, data.Length);
                    return Encoding.UTF8.GetString(data);
                }
            }
            catch (System.Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Same lookup as GetStringResource, but returns the raw bytes. Null comes back on any
        /// failure.
        /// </summary>
        internal static byte[] GetBinaryResource(string resourceName)
        {
            try
            {
                using (Stream resource = ENTRY.GetManifestResourceStream(resourceName))
                {
                    byte[] data = new byte[resource.Length];
                    resource.Read(data, 0, data.Length);
                    return data;
                }
            }
            catch (System.Exception)
            {
            }
            return null;
        }


        /// <summary>
        /// Resources are looked up in the process's entry assembly, which need not be the assembly
        /// holding this class. GetEntryAssembly can return null in some hosts, and then every
        /// lookup ends in the catch and yields null.
        /// </summary>
        internal static Assembly ENTRY = Assembly.GetEntryAssembly();


        /// <summary>
        /// Returns the footer string typed as object. The mobile link is added only when webRoot is
        /// non-empty, in the form {webRoot}/Story/Story/{postId}/3/. The desktop link is always
        /// added, with a URL built by PulseLink from the lowercased machine name, "any",
        /// ActionType.Pulse and postId.
        /// </summary>
        internal static object GetStoryFooter(string webRoot, int postId)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("<table class='notification' style='margin-left: auto; margin-right: auto; width: 500px; margin-top: 10px;'>");
            builder.Append("<tr><td style='text-align: left;'>You can:");
            builder.Append("<ul>");
            if (!string.IsNullOrEmpty(webRoot))
            {
                builder.AppendFormat("<li><a href='{0}/Story/Story/{1}/3/'>View the story on your mobile device</a>", webRoot, postId);
                builder.Append("<br/><span class='footer'>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;(requires SQLdm Mobile)</span></li>");
            }
            builder.AppendFormat("<li><a href='{0}'>View the story on your desktop</a>", new PulseLink(Environment.MachineName.ToLower(),"any",ActionType.Pulse,postId).Url);
            builder.Append("<br/><span class='footer'>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;(requires a SQLdm Console)</span></li>");
            builder.Append("</ul></td></tr></table>");
            return builder.ToString();
        }

        /// <summary>
        /// Always states the HTML-encoded recipient address. The opt-out sentence is added for
        /// every activity except Profile, ProfileChange, Admin and SystemAlert, naming the activity
        /// by its enum description.
        /// </summary>
        internal static object GetFooter(Notification notification)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("<span class='footer'>This notification was sent to <a href=\"mailto:{0}\">{0}</a>.", WebUtility.HtmlEncode(notification.RecipientEmail));
            // everything but this...
            switch (notification.Activity)
            {
                case NotificationActivity.Profile:
                case NotificationActivity.ProfileChange:
                case NotificationActivity.Admin:
                case NotificationActivity.SystemAlert:
                    break;
                default:
                    builder.AppendFormat(" If you do not want to receive this notification, disable '<span class='namelink'>{0}</span>' in your Melretro Newsfeed notification settings.", ApplicationHelper.GetEnumDescription(notification.Activity));
                    break;
            }
            builder.Append("</span>");
            return builder.ToString();
        }

        /// <summary>
        /// Remove <code>@[id:name]</code> mentions that can appear in text as legacy of an UBB markup,
        /// leaving just the name as a mention. 
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static string RemoveBracketedMentions(string text)
        {
            StringBuilder sb = null;
            // Each match takes "@[", the first ']' after it and the first ':' after it. Tracing
            // "Hi @[12:Ann]": startIx is 3, endIx is 11 and sepIx is 7. The ']' is removed, then
            // the five characters "@[12:" go, leaving "Hi Ann".
            for (int startIx = text.IndexOf("@["); startIx >= 0; startIx = text.IndexOf("@[", startIx + 1))
            {
                int endIx = text.IndexOf("]", startIx);
                // A "@[" with no later ']', or with no ':' before that ']', is left untouched, so
                // "@[Ann]" and "@[x] y:z" stay as they are.
                if (endIx > startIx)
                {
                    int sepIx = text.IndexOf(":", startIx);
                    if (sepIx > startIx && sepIx < endIx)
                    {
                        // The separator is the first ':' after "@[", so "@[7:a:b]" becomes "a:b".
                        // After each removal the text is replaced and the search resumes at
                        // startIx + 1 in the shortened string.
                        sb = new StringBuilder(text);
                        sb.Remove(endIx, 1);
                        sb.Remove(startIx, (++sepIx) - startIx);
                        text = sb.ToString();
                    }
                }
            }
            return text;
        }

    }
}
