/*
 * Drives the notification features of a running newsfeed service and checks their effects outside
 * it: the mail files an SMTP sink writes under the run directory, and notification rows read back
 * with the psql client. Tests that send mail first point the service's global SMTP configuration
 * at the local sink. They then create fresh users through Users, act through the remoting API, and
 * poll with WaitFor until a mail or a status appears. Mails reads and filters the raw files and
 * passes each one through Decode, whose header-then-body layout Header then searches. Config and
 * Flags build notification settings by setting the config's bool properties in reflection order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Melretro.Newsfeed.Core.DataModel;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Interface;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    /// <summary>
    /// Notification settings, invitations, summaries, the SMTP configuration and the mail worker through the
    /// running service, reading the mail the SMTP sink stores (one file per message).
    /// </summary>
    public class NotificationTests
    {
        /// <summary>
        /// The run directory holds both the sink's mail folder and the socket directory passed to
        /// psql with -h; the environment variable overrides the default path.
        /// </summary>
        static readonly string Run = Environment.GetEnvironmentVariable("NEWSFEED_RUN") ?? "/tmp/melretro-newsfeed-run";

        static IPulseRemotingService Newsfeed
        {
            get { return Service.Newsfeed; }
        }

        /// <summary>The sink at 127.0.0.1:2525 with the given sender; the configuration is global to the service.</summary>
        static SmtpConfiguration Sink(string sender)
        {
            // A blank sender gives a configuration the service reports as not configured.
            // RequiresAuthentication is left at its default, which the SMTP test reads back as
            // false.
            return new SmtpConfiguration { SmtpServer = "127.0.0.1", SmtpServerPort = 2525, SenderAddress = sender, SenderName = "Newsfeed Tests" };
        }

        static User[] Users(int count)
        {
            // Each call registers its own application. The users' Name is an email address, and it
            // is the address the tests look for mail under.
            int app = Newsfeed.RegisterApplication(new Application { Name = Service.Unique("app"), ApplicationType = "TestApp",
                EndPoint = new Uri("tcp://127.0.0.1:5199/app") }, null).Id;
            return Enumerable.Range(0, count).Select(i => Newsfeed.ApplicationAddUser(app, new User { Name = Service.Unique("n") + "@example.com",
                FirstName = "Ann" + i, LastName = Service.Unique("L") }, Service.Unique("acct"))).ToArray();
        }

        static Story Post(User from, User to, string text)
        {
            return Newsfeed.AddPost(new Post { FromUserId = from.Id, ToUserId = to.Id, Text = text });
        }

        /// <summary>
        /// Polls once a second until read returns non-null or the time runs out, and returns the
        /// last result, which is null on timeout. With seconds = 0, read runs exactly once, because
        /// the deadline has already passed when the loop checks it. Tests use this to assert that
        /// no mail arrived after an earlier wait has already given the worker time.
        /// </summary>
        static T WaitFor<T>(Func<T> read, int seconds) where T : class
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            T result;
            while ((result = read()) == null && DateTime.UtcNow < end)
                Thread.Sleep(1000);
            return result;
        }

        /// <summary>The stored mails to the address: unfolded headers, then the decoded HTML or text part.</summary>
        static string[] Mails(string address)
        {
            // Matches on the sink's X-RcptTo line in the raw file, before decoding and ignoring
            // case, rather than on the To header. The result is empty when nothing has arrived
            // yet, so FirstOrDefault gives WaitFor a null.
            return Directory.GetFiles(Path.Combine(Run, "mail", "new")).Select(File.ReadAllText)
                .Where(m => m.IndexOf("X-RcptTo: " + address, StringComparison.OrdinalIgnoreCase) >= 0).Select(Decode).ToArray();
        }

        /// <summary>Waits for a mail to the address, up to the worker's 60 s poll and a margin.</summary>
        static string WaitForMail(string address, int seconds = 90)
        {
            return WaitFor(() => Mails(address).FirstOrDefault(), seconds);
        }

        /// <summary>Unfolded headers, a blank line, then the body, decoded when it is quoted-printable (the service's UTF-16 HTML).</summary>
        static string Decode(string mail)
        {
            // Line endings become plain newlines first. The header split looks for a blank line as
            // two newlines, and Header's multiline $ matches only before a newline, so a leftover
            // carriage return would end up in every captured header value.
            mail = mail.Replace("\r\n", "\n");
            int end = mail.IndexOf("\n\n");
            // Folded header lines, where a newline is followed by spaces or tabs, are joined into
            // one line so that Header reads a long Subject or To whole.
            string headers = Regex.Replace(mail.Substring(0, end), @"\n[ \t]+", " "), body = mail.Substring(end + 2);
            if (Header(headers, "Content-Transfer-Encoding") == "quoted-printable")
            {
                // Soft line breaks (= at a line end) are removed, then each =XX hex escape becomes
                // the char with that code, from 0 to 255. Only uppercase hex digits match.
                body = Regex.Replace(body.Replace("=\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                // Latin-1 (code page 28591) turns those chars back into the raw bytes one for one,
                // and the charset named in the headers decodes them. For example, with utf-8,
                // =C3=A9 gives chars 0xC3 and 0xA9, then bytes C3 A9, then é. Without this step,
                // multi-byte text such as the UTF-16 HTML would stay as one char per byte.
                body = Encoding.GetEncoding(Regex.Match(headers, @"charset=""?([\w-]+)").Groups[1].Value).GetString(Encoding.GetEncoding(28591).GetBytes(body));
            }
            return headers + "\n\n" + body;
        }

        static string Header(string mail, string name)
        {
            // Returns the value of the first header with that name, without the "name: " prefix.
            // It returns an empty string when the header is missing or mail is null, so an
            // assertion on a missing mail fails on its content instead of throwing.
            return Regex.Match(mail ?? "", "^" + name + ": (.*)$", RegexOptions.Multiline).Groups[1].Value;
        }

        static string Psql(string query)
        {
            // -t and -A make psql print bare, unaligned values with no column header or row count.
            // A single-column query therefore comes back as just the value, or as an empty string
            // when no row matches.
            var start = new System.Diagnostics.ProcessStartInfo("psql", "-h " + Run + " -p 55432 -U newsfeed -d MelretroNewsService -tAc \"" + query + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (System.Diagnostics.Process psql = System.Diagnostics.Process.Start(start))
            {
                // Standard output is read to the end before waiting for exit, so the child process
                // cannot block on a full redirected pipe while this process waits for it.
                string output = psql.StandardOutput.ReadToEnd().Trim();
                psql.WaitForExit();
                return output;
            }
        }

        /// <summary>The status the mail loop wrote on the recipient's notification of the post (flushed on the turn after the send).</summary>
        static string WaitForStatus(int recipientId, int postId)
        {
            // An empty psql result means the loop has not written the status yet; it is turned
            // into null so that WaitFor keeps polling. The 160 s limit leaves room for the status
            // being written on the turn after the send.
            return WaitFor(() => Psql("select Status from dbo.Notification where RecipientId = " + recipientId + " and PostId = " + postId +
                " and Status is not null") is var s && s != "" ? s : null, 160);
        }

        /// <summary>
        /// The bool properties in reflection order. Config and the comparisons in the first test
        /// use this same array, so position i means the same flag in both.
        /// </summary>
        static readonly PropertyInfo[] Flags = typeof(NotificationConfig).GetProperties().Where(p => p.PropertyType == typeof(bool)).ToArray();

        /// <summary>
        /// Sets flag number i to flag(i). For example, with six flags, i % 3 != 1 gives true,
        /// false, true, true, false, true. Members that are not bool, such as Format and
        /// IgnoredAssets, keep the new object's defaults.
        /// </summary>
        static NotificationConfig Config(Func<int, bool> flag)
        {
            NotificationConfig config = new NotificationConfig();
            for (int i = 0; i < Flags.Length; i++)
                Flags[i].SetValue(config, flag(i));
            return config;
        }

        [Fact]
        public void SetUserNotificationConfig_ThenGetReturnsItAndReplacesIgnoredObjects()
        {
            User[] users = Users(2);
            // A user who has never saved settings gets null, not a default config.
            Assert.Null(Newsfeed.GetUserNotificationConfig(users[0].Id));
            NotificationConfig config = Config(i => i % 3 != 1);
            config.Format = EmailFormat.Text;
            config.IgnoredAssets.Add(users[1].Id);
            Newsfeed.SetUserNotificationConfig(users[0].Id, config);

            NotificationConfig stored = Newsfeed.GetUserNotificationConfig(users[0].Id);
            Assert.Equal(users[0].Id, stored.UserId);
            Assert.Equal(EmailFormat.Text, stored.Format);
            Assert.Equal(Flags.Select(p => p.GetValue(config)), Flags.Select(p => p.GetValue(stored)));
            Assert.Equal(new[] { users[1].Id }, stored.IgnoredAssets);

            // A second call updates every flag and clears the ignored objects.
            config = Config(i => i % 3 == 1);
            // The second config is the exact complement of the first, so every flag must change
            // for the comparison to pass. It leaves Format at its default, and the stored value
            // reads Html, so Format is overwritten as well.
            Newsfeed.SetUserNotificationConfig(users[0].Id, config);
            stored = Newsfeed.GetUserNotificationConfig(users[0].Id);
            Assert.Equal(EmailFormat.Html, stored.Format);
            Assert.Equal(Flags.Select(p => p.GetValue(config)), Flags.Select(p => p.GetValue(stored)));
            Assert.Empty(stored.IgnoredAssets);
        }

        [Fact]
        public void SmtpConfiguration_IsStoredReportedAndTestMailDelivered()
        {
            string sender = Service.Unique("from") + "@example.com";
            Service.Config.SetSmtpConfiguration(Sink(sender));
            Assert.True(Newsfeed.IsSmtpConfigured);
            SmtpConfiguration stored = Service.Config.GetSmtpConfiguration();
            // RequiresAuthentication also comes back false, since Sink never sets it.
            Assert.Equal(new object[] { "127.0.0.1", 2525, sender, "Newsfeed Tests", false },
                new object[] { stored.SmtpServer, stored.SmtpServerPort, stored.SenderAddress, stored.SenderName, stored.RequiresAuthentication });

            string to = Service.Unique("to") + "@example.com";
            // The short 10 s wait expects the test mail without the mail worker's poll delay.
            Service.Config.TestSmtpConfiguration(Sink(sender), to, "Test " + to, "Body of the test");
            string mail = WaitForMail(to, 10);
            Assert.Equal("Test " + to, Header(mail, "Subject"));
            Assert.Contains(sender, Header(mail, "From"));
            // The plain body follows the blank line after the headers, which Decode keeps as two
            // newlines.
            Assert.Contains("\n\nBody of the test", mail);

            // A bad address in the list is left out, and the address after it still gets the mail.
            string after = Service.Unique("to") + "@example.com";
            Service.Config.TestSmtpConfiguration(Sink(sender), "nobody@, " + after, "Test " + after, "Body of the test");
            Assert.Equal("Test " + after, Header(WaitForMail(after, 10), "Subject"));
        }

        [Fact]
        public void AddInvitation_MailsEachInvitee_ThenGetAndDeleteInvitations()
        {
            Service.Config.SetSmtpConfiguration(Sink("newsfeed@example.com"));
            User[] users = Users(2);
            User user = users[0], member = users[1];
            string[] invited = { Service.Unique("inv") + "@example.com", Service.Unique("inv") + "@example.com" };
            // A blank entry is left out and a member is not invited: only the stored addresses are mailed.
            List<Invitation> added = Newsfeed.AddInvitation(user.Id, new[] { invited[0], "  ", member.Name, invited[1] }, "Come & see");
            // Of the four entries, only the two new addresses come back as invitations. The order
            // is not asserted, so both sides are sorted.
            Assert.Equal(invited.OrderBy(e => e), added.Select(i => i.Email).OrderBy(e => e));
            foreach (string email in invited)
            {
                string mail = WaitForMail(email, 20);
                Assert.Equal(user.FirstName + " " + user.LastName + " has invited you to join the Melretro Newsfeed", Header(mail, "Subject"));
                // The message text appears HTML-escaped in the mail, with & written as &amp;.
                Assert.Contains("Come &amp; see", mail);
                // Exactly one stored mail per invitee, so no address is mailed twice.
                Assert.Single(Mails(email));
            }
            // The member's Name, which is an address, gets no invitation mail. This runs after the
            // waits above, so the service has had time to send one.
            Assert.Empty(Mails(member.Name));

            Assert.Equal(invited.OrderBy(e => e), Newsfeed.GetInvitations(user.Id, null).Select(i => i.Email).OrderBy(e => e));
            // The lookup by email ignores case: the upper-cased address still finds the invitation
            // and its inviter.
            Assert.Equal(user.Id, Newsfeed.GetInvitations(null, invited[1].ToUpperInvariant()).Single().UserId);
            Newsfeed.DeleteInvitation(user.Id, new[] { invited[0] });
            Assert.Equal(new[] { invited[1] }, Newsfeed.GetInvitations(user.Id, null).Select(i => i.Email));
        }

        [Fact]
        public void GetNotifications_GroupsByDayInTheCallersTimeZone()
        {
            User[] users = Users(2);
            Story first = Post(users[0], users[1], "first");
            Story second = Post(users[0], users[1], "second");

            // With a zero offset, both posts fall on the same day, so there is one group, and its
            // newest notification comes first.
            NotificationSummaryGroup group = Newsfeed.GetNotifications(users[1].Id, TimeSpan.Zero, null, null).Single();
            Assert.Equal(new int?[] { second.PostId, first.PostId }, group.Notifications.Select(n => n.PostId));
            Notification latest = group.Notifications[0];
            // The wall post gives a PostOnYourWall notification. Its source is the poster, its
            // recipient email is the wall owner's Name, and its wall is the owner's. The group's
            // Date is the activity's date.
            Assert.Equal(new object[] { NotificationActivity.PostOnYourWall, users[0].Id, users[1].Name, users[1].Id, latest.ActivityTime.Date },
                new object[] { latest.Activity, latest.SourceId, latest.RecipientEmail, latest.WallId, group.Date });

            // An offset that puts midnight between the two activities splits them into two days, newest first.
            DateTime t1 = group.Notifications[1].ActivityTime, t2 = latest.ActivityTime;
            // The offset moves t2 just past the next midnight and t1 just before it. For example,
            // t1 = 10:00:00 and t2 = 10:00:02 on day D give 13:59:58 plus half the 2 s gap,
            // 13:59:59. That shifts t2 to D+1 00:00:01 and t1 to D 23:59:59.
            TimeSpan offset = t2.Date.AddDays(1) - t2 + TimeSpan.FromTicks((t2 - t1).Ticks / 2);
            List<NotificationSummaryGroup> days = Newsfeed.GetNotifications(users[1].Id, offset, null, null);
            // The groups come newest day first, and each group's Date is the shifted date, not the
            // UTC one.
            Assert.Equal(new[] { t2.Date.AddDays(1), t2.Date }, days.Select(d => d.Date));
            Assert.Equal(new int?[] { second.PostId, first.PostId }, days.Select(d => d.Notifications.Single().PostId));
        }

        [Fact]
        public void MailWorker_MailsWallPostAndCommentWithSentStatus_NotActivitiesSwitchedOff()
        {
            Service.Config.SetSmtpConfiguration(Sink("newsfeed@example.com"));
            User[] users = Users(3);
            User ann = users[0], bob = users[1], cal = users[2];
            // cal accepts every activity except wall posts. bob and ann have no saved config and
            // still get mail, as the assertions below show.
            NotificationConfig noWallPosts = Config(i => true);
            noWallPosts.PostWall = false;
            Newsfeed.SetUserNotificationConfig(cal.Id, noWallPosts);

            string text = Service.Unique("Wall post ");
            Story onWall = Post(ann, bob, text);
            Story own = Post(bob, bob, Service.Unique("Own post "));
            string comment = Service.Unique("Comment ");
            Newsfeed.AddComment(new Comment { PostId = own.PostId, FromUserId = ann.Id, Text = comment });
            Story switchedOff = Post(ann, cal, text);

            string annName = ann.FirstName + " " + ann.LastName;
            // Waits up to 90 s until at least two mails for bob are stored, then requires exactly
            // two: ann's wall post and ann's comment on bob's own post. On timeout, the empty
            // array makes the count assertion report zero.
            string[] mails = WaitFor(() => Mails(bob.Name) is var m && m.Length >= 2 ? m : null, 90) ?? new string[0];
            Assert.Equal(2, mails.Length);
            Assert.All(mails, m => Assert.Contains(bob.Name, Header(m, "To")));
            string post = mails.Single(m => Header(m, "Subject").StartsWith(annName + " posted on your wall"));
            Assert.EndsWith("(Melretro Newsfeed)", Header(post, "Subject"));
            Assert.Contains(annName + " says:", post);
            Assert.Contains(text, post);
            // The HTML body refers to an inline image by its content id, cid:pulseheader.
            Assert.Contains("cid:pulseheader", post);
            string reply = mails.Single(m => Header(m, "Subject").StartsWith(annName + " commented on your status"));
            Assert.Contains("The story so far:", reply);
            Assert.Contains(comment, reply);

            Assert.Equal("250", WaitForStatus(bob.Id, onWall.PostId));
            // The notification for ann's comment is stored under the post id of bob's own post, so
            // it is looked up by that post.
            Assert.Equal("250", WaitForStatus(bob.Id, own.PostId));
            Assert.Equal("100", WaitForStatus(cal.Id, switchedOff.PostId));  // NotificationStatus.IgnoredPrefs
            // Checked only once, after cal's status was written, so the worker has already handled
            // cal's notification.
            Assert.Null(WaitForMail(cal.Name, 0));
        }

        [Fact]
        public void MailWorker_BlankSenderDropsTheMailWithItsStatus()
        {
            // The working configuration is set before the users are created. The finally block
            // restores it because the configuration is global and the other mailing tests depend
            // on it.
            Service.Config.SetSmtpConfiguration(Sink("newsfeed@example.com"));
            User[] users = Users(2);
            try
            {
                Service.Config.SetSmtpConfiguration(Sink(""));
                // A blank sender makes the service report SMTP as not configured.
                Assert.False(Newsfeed.IsSmtpConfigured);
                Story post = Post(users[0], users[1], "no sender");
                // The mail loop still handles the notification and records the drop, so waiting
                // for the status avoids guessing how long the worker takes.
                Assert.Equal("3", WaitForStatus(users[1].Id, post.PostId));  // dropped: no sender
                Assert.Null(WaitForMail(users[1].Name, 0));
            }
            finally
            {
                Service.Config.SetSmtpConfiguration(Sink("newsfeed@example.com"));
            }
        }

        [Fact]
        public void TestNotification_MailsTheActivityToTheRecipient()
        {
            Service.Config.SetSmtpConfiguration(Sink("newsfeed@example.com"));
            User[] users = Users(3);
            string text = Service.Unique("Tested story ");
            Story story = Post(users[1], users[1], text);
            // Asks for a mail to users[2] about users[1]'s story, naming users[0] as the actor.
            // The subject below starts with users[0]'s name, showing that the given actor is used.
            Newsfeed.TestNotification(users[0].Id, users[1].Id, users[2].Id, ActivityType.Story, story.PostId, null);
            string mail = WaitForMail(users[2].Name, 20);
            Assert.StartsWith(users[0].FirstName + " " + users[0].LastName + " posted on your wall", Header(mail, "Subject"));
            Assert.Contains(text, mail);
            // The test notification is mailed but not stored, so the recipient's notification list
            // stays empty.
            Assert.Empty(Newsfeed.GetNotifications(users[2].Id, TimeSpan.Zero, null, null));
        }
    }
}
