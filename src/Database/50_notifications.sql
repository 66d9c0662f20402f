SET search_path = dbo, public;
-- Notification settings, invitations, notification lists and delivery status.
-- DirectoryObjectType: 1 = Application, 2 = Asset, 3 = User. A user's Name is the e-mail address.
-- Status (written by p_SetNotificationStatus): NULL = not handled yet; else an SmtpStatusCode (250 = Ok), 2 / 3 / -1
-- (the mail provider dropped it or failed) or NotificationStatus 100 = IgnoredPrefs, 101 = Error, 102 = NotImplemented.

-- Settings -------------------------------------------------------------------------------------------------

-- Set 1: the stored settings of @UserId (of every user when NULL); set 2: (user id, ignored object id).
CREATE FUNCTION dbo.p_GetNotification(userid integer DEFAULT NULL, OUT rs1 refcursor, OUT rs2 refcursor) AS $$
BEGIN
    OPEN rs1 FOR
        SELECT c.UserId, c.Enabled, c.Format, c.AcceptInvite, c.FollowYou, c.FollowAsset, c.PostWall, c.CommentWall,
               c.PostAssetWall, c.CommentAssetWall, c.CommentPost, c.CommentAfter, c.CommentLikedPost,
               c.CommentBookmarkedPost, c.LikesComment, c.Mentions, c.MentionsAsset, c.CommentMentionedStory,
               c.UpdateAsset, c.UpdateBookmarkedStory, c.FollowedUserChanges, c.FollowedAppChanges, c.PulseNews
        FROM dbo.NotificationConfig c
        WHERE p_GetNotification.userid IS NULL OR c.UserId = p_GetNotification.userid
        ORDER BY c.UserId;
    OPEN rs2 FOR
        SELECT i.UserId, i.ObjectId FROM dbo.NotificationIgnoredAsset i
        WHERE p_GetNotification.userid IS NULL OR i.UserId = p_GetNotification.userid
        ORDER BY i.UserId, i.ObjectId;
END;
$$ LANGUAGE plpgsql;

-- Stores the settings of @UserId and replaces the ignored objects with those in @AppXML (<List><App id="n" />...</List>;
-- NULL = none).
CREATE FUNCTION dbo.p_SetNotification(userid integer, enabled boolean, format integer, acceptinvite boolean,
    followyou boolean, followasset boolean, postwall boolean, commentwall boolean, postassetwall boolean,
    commentassetwall boolean, commentpost boolean, commentafter boolean, commentlikedpost boolean,
    commentbookmarkedpost boolean, likescomment boolean, mentions boolean, mentionsasset boolean,
    commentmentionedstory boolean, updateasset boolean, updatebookmarkedstory boolean, followeduserchanges boolean,
    followedappchanges boolean, pulsenews boolean, appxml text DEFAULT NULL) RETURNS void AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_SetNotification.userid;
BEGIN
    INSERT INTO dbo.NotificationConfig (UserId, Enabled, Format, AcceptInvite, FollowYou, FollowAsset, PostWall,
        CommentWall, PostAssetWall, CommentAssetWall, CommentPost, CommentAfter, CommentLikedPost, CommentBookmarkedPost,
        LikesComment, Mentions, MentionsAsset, CommentMentionedStory, UpdateAsset, UpdateBookmarkedStory,
        FollowedUserChanges, FollowedAppChanges, PulseNews)
    VALUES (v_user, p_SetNotification.enabled, p_SetNotification.format, p_SetNotification.acceptinvite,
        p_SetNotification.followyou, p_SetNotification.followasset, p_SetNotification.postwall,
        p_SetNotification.commentwall, p_SetNotification.postassetwall, p_SetNotification.commentassetwall,
        p_SetNotification.commentpost, p_SetNotification.commentafter, p_SetNotification.commentlikedpost,
        p_SetNotification.commentbookmarkedpost, p_SetNotification.likescomment, p_SetNotification.mentions,
        p_SetNotification.mentionsasset, p_SetNotification.commentmentionedstory, p_SetNotification.updateasset,
        p_SetNotification.updatebookmarkedstory, p_SetNotification.followeduserchanges,
        p_SetNotification.followedappchanges, p_SetNotification.pulsenews)
    ON CONFLICT (UserId) DO UPDATE SET Enabled = excluded.Enabled, Format = excluded.Format,
        AcceptInvite = excluded.AcceptInvite, FollowYou = excluded.FollowYou, FollowAsset = excluded.FollowAsset,
        PostWall = excluded.PostWall, CommentWall = excluded.CommentWall, PostAssetWall = excluded.PostAssetWall,
        CommentAssetWall = excluded.CommentAssetWall, CommentPost = excluded.CommentPost,
        CommentAfter = excluded.CommentAfter, CommentLikedPost = excluded.CommentLikedPost,
        CommentBookmarkedPost = excluded.CommentBookmarkedPost, LikesComment = excluded.LikesComment,
        Mentions = excluded.Mentions, MentionsAsset = excluded.MentionsAsset,
        CommentMentionedStory = excluded.CommentMentionedStory, UpdateAsset = excluded.UpdateAsset,
        UpdateBookmarkedStory = excluded.UpdateBookmarkedStory, FollowedUserChanges = excluded.FollowedUserChanges,
        FollowedAppChanges = excluded.FollowedAppChanges, PulseNews = excluded.PulseNews;
    DELETE FROM dbo.NotificationIgnoredAsset i WHERE i.UserId = v_user;
    INSERT INTO dbo.NotificationIgnoredAsset (UserId, ObjectId)
    SELECT DISTINCT v_user, d.Id
    FROM XMLTABLE('/List/App' PASSING (dbo.fn_Xml(p_SetNotification.appxml)) COLUMNS v text PATH '@id') x
    JOIN dbo.DirectoryObject d ON trim(x.v) ~ '^[0-9]+$' AND d.Id = trim(x.v)::integer;
END;
$$ LANGUAGE plpgsql;

-- Invitations ----------------------------------------------------------------------------------------------

-- The non-blank addresses of <List><E a="..." />...</List>, trimmed, once each (case-insensitive).
CREATE FUNCTION dbo.fn_EmailList(in_xml text) RETURNS TABLE (Email text) AS $$
    SELECT DISTINCT ON (lower(trim(e.a))) trim(e.a)
    FROM XMLTABLE('/List/E' PASSING (dbo.fn_Xml(in_xml)) COLUMNS a text PATH '@a', o FOR ORDINALITY) e
    WHERE trim(e.a) <> ''
    ORDER BY lower(trim(e.a)), e.o;
$$ LANGUAGE sql STABLE;

-- @UserId invites the addresses of @EmailXML that are neither invited by the user yet nor a user's e-mail;
-- returns the addresses it stored.
CREATE FUNCTION dbo.p_AddInvitation(userid integer, emailxml text DEFAULT NULL) RETURNS TABLE (Email text) AS $$
    INSERT INTO dbo.Invitation AS i (UserId, Email)
    SELECT p_AddInvitation.userid, e.Email FROM dbo.fn_EmailList(p_AddInvitation.emailxml) e
    WHERE NOT EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE d.Type = 3 AND lower(d.Name) = lower(e.Email))  -- User
    ON CONFLICT DO NOTHING
    RETURNING i.Email;
$$ LANGUAGE sql;

-- The invitations of @UserId (all users when NULL) to @Email (all addresses when NULL).
CREATE FUNCTION dbo.p_GetInvitations(userid integer DEFAULT NULL, email text DEFAULT NULL) RETURNS TABLE (
    InviterId integer, InvitedEmail text) AS $$
    SELECT i.UserId, i.Email FROM dbo.Invitation i
    WHERE (p_GetInvitations.userid IS NULL OR i.UserId = p_GetInvitations.userid)
      AND (p_GetInvitations.email IS NULL OR lower(i.Email) = lower(trim(p_GetInvitations.email)))
    ORDER BY i.UserId, i.CreatedUTC, lower(i.Email);
$$ LANGUAGE sql STABLE;

-- Drops the invitations of @UserId to the addresses of @EmailXML (the service calls it p_Deleteinvitation).
CREATE FUNCTION dbo.p_Deleteinvitation(userid integer, emailxml text DEFAULT NULL) RETURNS void AS $$
    DELETE FROM dbo.Invitation i
    WHERE i.UserId = p_Deleteinvitation.userid
      AND lower(i.Email) IN (SELECT lower(e.Email) FROM dbo.fn_EmailList(p_Deleteinvitation.emailxml) e);
$$ LANGUAGE sql;

-- Notification lists ---------------------------------------------------------------------------------------

-- Notification rows as the readers take them (column 3, not read, is the status), plus the recipient's
-- permission to get a mail: the recipient is an enabled user, has mail enabled (no stored settings: everything
-- on), wants this activity, and ignores none of the source, target, wall or the post's application.
CREATE VIEW dbo.vNotification AS
SELECT n.Id, n.ActivityTime, n.Activity, n.Status,
       n.SourceId, s.Type AS SourceType, dbo.fn_DisplayName(s.Alias, s.Name) AS SourceName,
       CASE WHEN s.Type = 3 THEN s.Name END AS SourceEmail,
       n.TargetId, t.Type AS TargetType, dbo.fn_DisplayName(t.Alias, t.Name) AS TargetName,
       n.RecipientId, dbo.fn_DisplayName(r.Alias, r.Name) AS RecipientName, r.Name AS RecipientEmail,
       n.WallId, w.Type AS WallType, dbo.fn_DisplayName(w.Alias, w.Name) AS WallName,
       n.PostId, n.CommentId, n.Data,
       (r.Type = 3 AND NOT r.IsDeleted AND NOT r.IsDisabled
        AND coalesce(c.Enabled, true)
        AND coalesce(CASE n.Activity
                WHEN 1 THEN c.AcceptInvite            -- YouAcceptedInvitation
                WHEN 2 THEN c.FollowYou               -- FollowsYou
                WHEN 3 THEN c.FollowAsset             -- FollowsAssetYouOwn
                WHEN 4 THEN c.PostWall                -- PostOnYourWall
                WHEN 5 THEN c.CommentWall             -- CommentOnYourWall
                WHEN 6 THEN c.PostAssetWall           -- PostOnWallYouOwn
                WHEN 7 THEN c.CommentAssetWall        -- CommentOnWallYouOwn
                WHEN 8 THEN c.CommentPost             -- CommentOnYourPost
                WHEN 9 THEN c.CommentAfter            -- CommentAfterYou
                WHEN 10 THEN c.CommentLikedPost       -- CommentOnLikedPost
                WHEN 11 THEN c.CommentBookmarkedPost  -- CommentOnBookmarkedPost
                WHEN 12 THEN c.LikesComment           -- LikesComment
                WHEN 13 THEN c.Mentions               -- MentionedInPost
                WHEN 14 THEN c.MentionsAsset          -- MentionedOwnedAsset
                WHEN 15 THEN c.CommentMentionedStory  -- CommentOnMentionedStory
                WHEN 16 THEN c.UpdateAsset            -- AppUpdateStatus
                WHEN 17 THEN c.UpdateBookmarkedStory  -- AppUpdateBookmarkedStory
                WHEN 18 THEN c.FollowedUserChanges    -- ChangeFollowedUser
                WHEN 19 THEN c.FollowedAppChanges     -- ChangeFollowedAsset
                WHEN 22 THEN c.PulseNews              -- Profile
                END, true)
        AND NOT EXISTS (SELECT 1 FROM dbo.NotificationIgnoredAsset i
                        WHERE i.UserId = n.RecipientId
                          AND i.ObjectId IN (n.SourceId, n.TargetId, n.WallId,
                                             (SELECT p.AppId FROM dbo.Post p WHERE p.PostId = n.PostId)))) AS MailAllowed
FROM dbo.Notification n
JOIN dbo.DirectoryObject s ON s.Id = n.SourceId
JOIN dbo.DirectoryObject t ON t.Id = n.TargetId
JOIN dbo.DirectoryObject r ON r.Id = n.RecipientId
LEFT JOIN dbo.DirectoryObject w ON w.Id = n.WallId
LEFT JOIN dbo.NotificationConfig c ON c.UserId = n.RecipientId;

-- The notifications of @RecipientId, newest first, from @UTCStartTime (NULL = now) back @TotalHours hours
-- (NULL = no limit).
CREATE FUNCTION dbo.p_GetNotificationList(recipientid integer, utcstarttime timestamp DEFAULT NULL,
    totalhours double precision DEFAULT NULL) RETURNS TABLE (
    Id integer, ActivityTime timestamp, Activity smallint, Status integer, SourceId integer, SourceType smallint,
    SourceName text, SourceEmail text, TargetId integer, TargetType smallint, TargetName text, ToId integer,
    RecipientName text, RecipientEmail text, WallId integer, WallType smallint, WallName text, PostId integer,
    CommentId integer, Data text) AS $$
    WITH q AS (SELECT coalesce(p_GetNotificationList.utcstarttime, now() AT TIME ZONE 'utc') AS s)
    SELECT v.Id, v.ActivityTime, v.Activity, v.Status, v.SourceId, v.SourceType, v.SourceName, v.SourceEmail,
           v.TargetId, v.TargetType, v.TargetName, v.RecipientId, v.RecipientName, v.RecipientEmail,
           v.WallId, v.WallType, v.WallName, v.PostId, v.CommentId, v.Data
    FROM dbo.vNotification v, q
    WHERE v.RecipientId = p_GetNotificationList.recipientid
      AND v.ActivityTime <= q.s
      AND (p_GetNotificationList.totalhours IS NULL
           OR v.ActivityTime > q.s - make_interval(secs => p_GetNotificationList.totalhours * 3600))
    ORDER BY v.ActivityTime DESC, v.Id DESC;
$$ LANGUAGE sql STABLE;

-- The mail loop's next @Count notifications after id @RestartId that have no status yet, oldest first, with
-- column 20 = the recipient's settings allow a mail. A status from p_SetNotificationStatus marks one as handled.
CREATE FUNCTION dbo.p_GetNotificationEmailList(count integer, restartid integer DEFAULT 0) RETURNS TABLE (
    Id integer, ActivityTime timestamp, Activity smallint, Status integer, SourceId integer, SourceType smallint,
    SourceName text, SourceEmail text, TargetId integer, TargetType smallint, TargetName text, RecipientId integer,
    RecipientName text, RecipientEmail text, WallId integer, WallType smallint, WallName text, PostId integer,
    CommentId integer, Data text, MailAllowed boolean) AS $$
    SELECT v.Id, v.ActivityTime, v.Activity, v.Status, v.SourceId, v.SourceType, v.SourceName, v.SourceEmail,
           v.TargetId, v.TargetType, v.TargetName, v.RecipientId, v.RecipientName, v.RecipientEmail,
           v.WallId, v.WallType, v.WallName, v.PostId, v.CommentId, v.Data, v.MailAllowed
    FROM dbo.vNotification v
    WHERE v.Status IS NULL AND v.Id > coalesce(p_GetNotificationEmailList.restartid, 0)
    ORDER BY v.Id
    LIMIT greatest(coalesce(p_GetNotificationEmailList.count, 0), 0);
$$ LANGUAGE sql STABLE;

-- Stores the delivery status of each <List><N Id="n" Status="s" />...</List> entry; for an id listed twice the
-- last entry wins.
CREATE FUNCTION dbo.p_SetNotificationStatus(statusxml text DEFAULT NULL) RETURNS void AS $$
    UPDATE dbo.Notification n
    SET Status = u.Status, StatusUTC = now() AT TIME ZONE 'utc',
        MailedUTC = CASE WHEN u.Status = 250 THEN now() AT TIME ZONE 'utc' ELSE n.MailedUTC END  -- SmtpStatusCode.Ok
    FROM (SELECT DISTINCT ON (e.Id) e.Id, e.Status
          FROM (SELECT CASE WHEN trim(x.i) ~ '^-?[0-9]+$' THEN trim(x.i)::integer END AS Id,
                       CASE WHEN trim(x.st) ~ '^-?[0-9]+$' THEN trim(x.st)::integer END AS Status, x.o
                FROM XMLTABLE('/List/N' PASSING (dbo.fn_Xml(p_SetNotificationStatus.statusxml))
                              COLUMNS i text PATH '@Id', st text PATH '@Status', o FOR ORDINALITY) x) e
          WHERE e.Id IS NOT NULL AND e.Status IS NOT NULL
          ORDER BY e.Id, e.o DESC) u
    WHERE n.Id = u.Id;
$$ LANGUAGE sql;
