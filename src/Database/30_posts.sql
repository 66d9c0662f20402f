SET search_path = dbo, public;
-- Posts, comments, stories, feeds and timelines.
-- A post's text is its root comment (ActivityType 1 = Story). The root comment id is also the post id: both are
-- taken from the Comment id sequence, so the story readers may use either id for the story.
-- ActivityType: 1 = Story, 2 = Comment, 3 = Update (status update). DirectoryObjectType: 1 = Application,
-- 2 = Asset, 3 = User. Filters: MostRecentFilter/StoryOrder 0 = Descending, 1 = Ascending; WallFilter,
-- ActivityFilter, PostSearchFilter and FollowSearchFilter declare only 0 (no restriction).

-- Display name of a directory object.
CREATE FUNCTION dbo.fn_DisplayName(in_alias text, in_name text) RETURNS text AS $$
    SELECT coalesce(nullif(in_alias, ''), in_name);
$$ LANGUAGE sql IMMUTABLE;

-- Existing directory object ids listed in a mention document <List><Id>n</Id>...</List>.
CREATE FUNCTION dbo.fn_MentionIds(in_xml text) RETURNS TABLE (ObjectId integer) AS $$
    SELECT DISTINCT d.Id
    FROM (SELECT trim(x::text) AS v
          FROM unnest(xpath('/List/Id/text()', regexp_replace(in_xml, '^\s*<\?xml[^>]*\?>', '')::xml)) x) m
    JOIN dbo.DirectoryObject d ON d.Id = CASE WHEN m.v ~ '^[0-9]{1,9}$' THEN m.v::integer END;
$$ LANGUAGE sql STABLE;

-- May user in_userid see post in_postid? User 0 is the service itself.
CREATE FUNCTION dbo.fn_CanSee(in_userid integer, in_postid integer) RETURNS boolean AS $$
    SELECT coalesce((SELECT NOT p.IsPrivate OR coalesce(in_userid, 0) = 0 OR in_userid IN (p.WallId, p.SourceId)
                            OR EXISTS (SELECT 1 FROM dbo.DirectoryObject w WHERE w.Id = p.WallId AND w.OwnerId = in_userid)
                            OR EXISTS (SELECT 1 FROM dbo.Mention m WHERE m.PostId = p.PostId AND m.ObjectId = in_userid)
                     FROM dbo.Post p WHERE p.PostId = in_postid), false);
$$ LANGUAGE sql STABLE;

-- Is post in_postid in the news feed of in_userid: on or by the user or an object the user follows or owns,
-- a story the user follows, or one that mentions the user.
CREATE FUNCTION dbo.fn_InNews(in_userid integer, in_postid integer) RETURNS boolean AS $$
    SELECT coalesce((SELECT in_userid IN (p.WallId, p.SourceId)
                            OR EXISTS (SELECT 1 FROM dbo.Follower f WHERE f.UserId = in_userid
                                       AND f.ObjectId IN (p.WallId, p.SourceId, p.AppId))
                            OR EXISTS (SELECT 1 FROM dbo.DirectoryObject w WHERE w.Id IN (p.WallId, p.SourceId, p.AppId)
                                       AND w.OwnerId = in_userid)
                            OR EXISTS (SELECT 1 FROM dbo.StoryFollow s WHERE s.PostId = p.PostId
                                       AND s.UserId = in_userid AND s.Follow)
                            OR EXISTS (SELECT 1 FROM dbo.Mention m WHERE m.PostId = p.PostId AND m.ObjectId = in_userid)
                     FROM dbo.Post p WHERE p.PostId = in_postid), false);
$$ LANGUAGE sql STABLE;

-- Story rows (LoadStory layout) of the given posts, in the order given; IsBookmarked is for in_userid.
CREATE FUNCTION dbo.fn_StoryRows(in_userid integer, in_ids integer[]) RETURNS TABLE (
    PostId integer, CommentId integer, UTCPublished timestamp, ToUserId integer, ToUserName text,
    FromUserId integer, FromUserName text, ApplicationId integer, ApplicationName text, IsPrivate boolean,
    Importance smallint, Text text, Vars text, NumberComments integer, NumberUpdates integer,
    IsBookmarked boolean, UTCLastActivity timestamp, UTCLastComment timestamp, UTCLastUpdate timestamp,
    FromImageId integer, FromObjectType smallint) AS $$
    SELECT p.PostId, p.CommentId, p.CreatedUTC, p.WallId, dbo.fn_DisplayName(w.Alias, w.Name),
           p.SourceId, dbo.fn_DisplayName(s.Alias, s.Name), p.AppId, dbo.fn_DisplayName(a.Alias, a.Name),
           p.IsPrivate, p.Importance, r.Text, r.Vars,
           (SELECT count(*)::integer FROM dbo.Comment c WHERE c.PostId = p.PostId AND c.ActivityType = 2),  -- Comment
           (SELECT count(*)::integer FROM dbo.Comment c WHERE c.PostId = p.PostId AND c.ActivityType = 3),  -- Update
           EXISTS (SELECT 1 FROM dbo.Bookmark b WHERE b.PostId = p.PostId AND b.UserId = in_userid),
           p.LastActivityUTC, p.LastCommentUTC, p.LastUpdateUTC, s.ImageId, s.Type
    FROM unnest(in_ids) WITH ORDINALITY AS k(Id, Ord)
    JOIN dbo.Post p ON p.PostId = k.Id
    JOIN dbo.Comment r ON r.CommentId = p.CommentId
    JOIN dbo.DirectoryObject w ON w.Id = p.WallId
    JOIN dbo.DirectoryObject s ON s.Id = p.SourceId
    LEFT JOIN dbo.DirectoryObject a ON a.Id = p.AppId
    ORDER BY k.Ord;
$$ LANGUAGE sql STABLE;

-- Comment rows (LoadComment layout) of the given comment ids, grouped by post, oldest first.
CREATE FUNCTION dbo.fn_CommentRows(in_ids integer[]) RETURNS TABLE (
    CommentId integer, PostId integer, UTCPublished timestamp, FromUserId integer, FromUserName text,
    Importance smallint, Activity smallint, Text text, Vars text, FromImageId integer, FromObjectType smallint) AS $$
    SELECT c.CommentId, c.PostId, c.CreatedUTC, c.SourceId, dbo.fn_DisplayName(s.Alias, s.Name), c.Importance,
           c.ActivityType, c.Text, c.Vars, s.ImageId, s.Type
    FROM dbo.Comment c
    JOIN dbo.DirectoryObject s ON s.Id = c.SourceId
    WHERE c.CommentId = ANY (in_ids)
    ORDER BY c.PostId, c.CommentId;
$$ LANGUAGE sql STABLE;

-- Ids of the latest in_count comments (root comments excluded) of each given post.
CREATE FUNCTION dbo.fn_CommentTail(in_ids integer[], in_count integer) RETURNS integer[] AS $$
    SELECT coalesce(array_agg(t.CommentId), '{}')
    FROM (SELECT c.CommentId, row_number() OVER (PARTITION BY c.PostId ORDER BY c.CommentId DESC) AS n
          FROM dbo.Comment c JOIN dbo.Post p ON p.PostId = c.PostId
          WHERE c.PostId = ANY (in_ids) AND c.CommentId <> p.CommentId) t
    WHERE t.n <= in_count;
$$ LANGUAGE sql STABLE;

-- The five feed result sets: cursor post ids (first in_idcount of in_ids), stories (first in_storycount),
-- their comment tails, story followers (post id, user id) and likes (comment id, user id).
CREATE FUNCTION dbo.fn_OpenFeed(in_userid integer, in_ids integer[], in_storycount integer, in_idcount integer,
    in_commentcount integer, OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor,
    OUT rs5 refcursor) AS $$
DECLARE
    v_ids integer[] := coalesce(in_ids, '{}');
    v_stories integer[] := v_ids[1:greatest(coalesce(in_storycount, 0), 0)];
    v_comments integer[] := dbo.fn_CommentTail(v_stories, coalesce(in_commentcount, 0));
BEGIN
    OPEN rs1 FOR SELECT k.Id FROM unnest(v_ids[1:greatest(coalesce(in_idcount, 0), 0)]) WITH ORDINALITY AS k(Id, Ord)
                 ORDER BY k.Ord;
    OPEN rs2 FOR SELECT * FROM dbo.fn_StoryRows(in_userid, v_stories);
    OPEN rs3 FOR SELECT * FROM dbo.fn_CommentRows(v_comments);
    OPEN rs4 FOR SELECT s.PostId, s.UserId FROM dbo.StoryFollow s WHERE s.Follow AND s.PostId = ANY (v_stories)
                 ORDER BY s.PostId, s.UserId;
    OPEN rs5 FOR SELECT l.CommentId, l.UserId FROM dbo.CommentLike l JOIN dbo.Post p ON p.PostId = l.PostId
                 WHERE l.PostId = ANY (v_stories) AND (l.CommentId = p.CommentId OR l.CommentId = ANY (v_comments))
                 ORDER BY l.CommentId, l.UserId;
END;
$$ LANGUAGE plpgsql;

-- The four full-story result sets (story, comments, followers, likes) of a post in_userid may see.
-- in_tail NULL: the latest in_count comments (all when in_count is NULL); else up to in_count comments from
-- in_tail on. more = some comments were not returned.
CREATE FUNCTION dbo.fn_OpenStory(in_userid integer, in_postid integer, in_tail integer, in_count integer,
    OUT more boolean, OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor) AS $$
DECLARE
    v_root integer;
    v_ids integer[] := '{}';
    v_total integer := 0;
BEGIN
    SELECT p.CommentId INTO v_root FROM dbo.Post p WHERE p.PostId = in_postid AND dbo.fn_CanSee(in_userid, p.PostId);
    IF v_root IS NOT NULL THEN
        v_ids := ARRAY(SELECT c.CommentId FROM dbo.Comment c
                       WHERE c.PostId = in_postid AND c.CommentId <> v_root AND c.CommentId >= coalesce(in_tail, 0)
                       ORDER BY CASE WHEN in_tail IS NULL THEN -c.CommentId ELSE c.CommentId END
                       LIMIT CASE WHEN in_count IS NOT NULL THEN greatest(in_count, 0) END);
        v_total := (SELECT count(*) FROM dbo.Comment c
                    WHERE c.PostId = in_postid AND c.CommentId <> v_root AND c.CommentId >= coalesce(in_tail, 0));
    END IF;
    more := v_total > cardinality(v_ids);
    OPEN rs1 FOR SELECT * FROM dbo.fn_StoryRows(in_userid, ARRAY[in_postid]) WHERE v_root IS NOT NULL;
    OPEN rs2 FOR SELECT * FROM dbo.fn_CommentRows(v_ids);
    OPEN rs3 FOR SELECT s.PostId, s.UserId FROM dbo.StoryFollow s
                 WHERE v_root IS NOT NULL AND s.PostId = in_postid AND s.Follow ORDER BY s.UserId;
    OPEN rs4 FOR SELECT l.CommentId, l.UserId FROM dbo.CommentLike l
                 WHERE l.CommentId = ANY (v_ids || v_root) ORDER BY l.CommentId, l.UserId;
END;
$$ LANGUAGE plpgsql;

-- A user's post on wall @TargetId; returns the new story as p_GetStory does. Author and wall user follow it.
-- Notifications: PostOnYourWall, PostOnWallYouOwn, MentionedInPost, MentionedOwnedAsset.
CREATE FUNCTION dbo.p_AddUserPost(targetid integer, sourceid integer, appid integer DEFAULT NULL,
    private boolean DEFAULT false, importance smallint DEFAULT 0, text text DEFAULT NULL, vars text DEFAULT NULL,
    mentionxml text DEFAULT NULL, OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_wall integer := p_AddUserPost.targetid;
    v_source integer := p_AddUserPost.sourceid;
    v_now timestamp := clock_timestamp() AT TIME ZONE 'utc';
    v_id integer;
    v_more boolean;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE d.Id = v_wall) THEN
        RAISE EXCEPTION 'Wall % not found.', v_wall;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE d.Id = v_source) THEN
        RAISE EXCEPTION 'Author % not found.', v_source;
    END IF;
    v_id := nextval(pg_get_serial_sequence('dbo.comment', 'commentid'));
    INSERT INTO dbo.Post (PostId, CommentId, WallId, SourceId, AppId, IsPrivate, Importance, CreatedUTC, LastActivityUTC)
    VALUES (v_id, v_id, v_wall, v_source, p_AddUserPost.appid, coalesce(p_AddUserPost.private, false),
            coalesce(p_AddUserPost.importance, 0), v_now, v_now);
    INSERT INTO dbo.Comment (CommentId, PostId, SourceId, Importance, ActivityType, Text, Vars, CreatedUTC)
    VALUES (v_id, v_id, v_source, coalesce(p_AddUserPost.importance, 0), 1, coalesce(p_AddUserPost.text, ''),  -- Story
            p_AddUserPost.vars, v_now);
    INSERT INTO dbo.Mention (CommentId, PostId, ObjectId) SELECT v_id, v_id, m.ObjectId FROM dbo.fn_MentionIds(p_AddUserPost.mentionxml) m;
    INSERT INTO dbo.StoryFollow (PostId, UserId, CreatedUTC)
    SELECT v_id, d.Id, v_now FROM dbo.DirectoryObject d WHERE d.Id IN (v_source, v_wall) AND d.Type = 3  -- User
    ON CONFLICT DO NOTHING;
    -- one notification per recipient, the first matching activity
    INSERT INTO dbo.Notification (ActivityTime, Activity, SourceId, TargetId, RecipientId, WallId, PostId)
    SELECT DISTINCT ON (c.Recipient) v_now, c.Activity, v_source, c.Target, c.Recipient, v_wall, v_id
    FROM (SELECT 1 AS Prio, 4 AS Activity, v_wall AS Recipient, v_wall AS Target             -- PostOnYourWall
          UNION ALL
          SELECT 2, 6, w.OwnerId, v_wall FROM dbo.DirectoryObject w                          -- PostOnWallYouOwn
          WHERE w.Id = v_wall AND w.Type IN (1, 2)
          UNION ALL
          SELECT 3, 13, m.ObjectId, v_wall FROM dbo.Mention m                                -- MentionedInPost
          WHERE m.CommentId = v_id
          UNION ALL
          SELECT 4, 14, o.OwnerId, o.Id FROM dbo.Mention m                                   -- MentionedOwnedAsset
          JOIN dbo.DirectoryObject o ON o.Id = m.ObjectId AND o.Type IN (1, 2)
          WHERE m.CommentId = v_id) c
    JOIN dbo.DirectoryObject u ON u.Id = c.Recipient AND u.Type = 3 AND NOT u.IsDeleted
    WHERE c.Recipient <> v_source
    ORDER BY c.Recipient, c.Prio;
    SELECT * INTO v_more, rs1, rs2, rs3, rs4 FROM dbo.fn_OpenStory(v_source, v_id, NULL, NULL);
END;
$$ LANGUAGE plpgsql;

-- A user's comment on post @PostId; returns the comment row. The commenter follows the story.
-- Notifications (one per recipient, the first that applies): MentionedInPost, MentionedOwnedAsset,
-- CommentOnYourPost, CommentOnYourWall, CommentOnWallYouOwn, CommentOnMentionedStory, CommentAfterYou,
-- CommentOnLikedPost, CommentOnBookmarkedPost; users who unfollowed the story get only direct mentions.
CREATE FUNCTION dbo.p_AddUserComment(postid integer, sourceid integer, importance smallint DEFAULT 0,
    text text DEFAULT NULL, vars text DEFAULT NULL, mentionxml text DEFAULT NULL) RETURNS TABLE (
    NewCommentId integer, OnPostId integer, UTCPublished timestamp, FromUserId integer, FromUserName text,
    CommentImportance smallint, Activity smallint, CommentText text, CommentVars text, FromImageId integer,
    FromObjectType smallint) AS $$
#variable_conflict use_column
DECLARE
    v_source integer := p_AddUserComment.sourceid;
    v_now timestamp := clock_timestamp() AT TIME ZONE 'utc';
    v_post dbo.Post%ROWTYPE;
    v_id integer;
BEGIN
    SELECT * INTO v_post FROM dbo.Post p WHERE p.PostId = p_AddUserComment.postid;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Post % not found.', p_AddUserComment.postid;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE d.Id = v_source) THEN
        RAISE EXCEPTION 'Author % not found.', v_source;
    END IF;
    INSERT INTO dbo.Comment (PostId, SourceId, Importance, ActivityType, Text, Vars, CreatedUTC)
    VALUES (v_post.PostId, v_source, coalesce(p_AddUserComment.importance, 0), 2, coalesce(p_AddUserComment.text, ''),  -- Comment
            p_AddUserComment.vars, v_now)
    RETURNING CommentId INTO v_id;
    UPDATE dbo.Post p SET LastActivityUTC = v_now, LastCommentUTC = v_now WHERE p.PostId = v_post.PostId;
    INSERT INTO dbo.Mention (CommentId, PostId, ObjectId) SELECT v_id, v_post.PostId, m.ObjectId FROM dbo.fn_MentionIds(p_AddUserComment.mentionxml) m;
    INSERT INTO dbo.StoryFollow (PostId, UserId, CreatedUTC)
    SELECT v_post.PostId, d.Id, v_now FROM dbo.DirectoryObject d WHERE d.Id = v_source AND d.Type = 3  -- User
    ON CONFLICT DO NOTHING;
    INSERT INTO dbo.Notification (ActivityTime, Activity, SourceId, TargetId, RecipientId, WallId, PostId, CommentId)
    SELECT DISTINCT ON (c.Recipient) v_now, c.Activity, v_source, c.Target, c.Recipient, v_post.WallId, v_post.PostId, v_id
    FROM (SELECT 1 AS Prio, 13 AS Activity, m.ObjectId AS Recipient, v_post.WallId AS Target  -- MentionedInPost
          FROM dbo.Mention m WHERE m.CommentId = v_id
          UNION ALL
          SELECT 2, 14, o.OwnerId, o.Id FROM dbo.Mention m                                   -- MentionedOwnedAsset
          JOIN dbo.DirectoryObject o ON o.Id = m.ObjectId AND o.Type IN (1, 2)
          WHERE m.CommentId = v_id
          UNION ALL
          SELECT 3, 8, v_post.SourceId, v_post.WallId                                        -- CommentOnYourPost
          UNION ALL
          SELECT 4, 5, v_post.WallId, v_post.WallId                                          -- CommentOnYourWall
          UNION ALL
          SELECT 5, 7, w.OwnerId, v_post.WallId FROM dbo.DirectoryObject w                   -- CommentOnWallYouOwn
          WHERE w.Id = v_post.WallId AND w.Type IN (1, 2)
          UNION ALL
          SELECT 6, 15, m.ObjectId, v_post.WallId FROM dbo.Mention m                         -- CommentOnMentionedStory
          WHERE m.PostId = v_post.PostId AND m.CommentId <> v_id
          UNION ALL
          SELECT 7, 9, e.SourceId, v_post.WallId FROM dbo.Comment e                          -- CommentAfterYou
          WHERE e.PostId = v_post.PostId AND e.ActivityType = 2 AND e.CommentId <> v_id
          UNION ALL
          SELECT 8, 10, l.UserId, v_post.WallId FROM dbo.CommentLike l                       -- CommentOnLikedPost
          WHERE l.CommentId = v_post.CommentId
          UNION ALL
          SELECT 9, 11, b.UserId, v_post.WallId FROM dbo.Bookmark b                          -- CommentOnBookmarkedPost
          WHERE b.PostId = v_post.PostId) c
    JOIN dbo.DirectoryObject u ON u.Id = c.Recipient AND u.Type = 3 AND NOT u.IsDeleted
    WHERE c.Recipient <> v_source AND dbo.fn_CanSee(c.Recipient, v_post.PostId)
      AND (c.Prio <= 2 OR NOT EXISTS (SELECT 1 FROM dbo.StoryFollow s
                                      WHERE s.PostId = v_post.PostId AND s.UserId = c.Recipient AND NOT s.Follow))
    ORDER BY c.Recipient, c.Prio;
    RETURN QUERY SELECT * FROM dbo.fn_CommentRows(ARRAY[v_id]);
END;
$$ LANGUAGE plpgsql;

-- A status from application @ApplicationId for the publisher (@PublisherType, @Publisher) as the application
-- names it (no publisher: the application itself; an unknown asset is created and mapped to the application).
-- A post of the same application and publisher with the same non-empty @CorrelationId gets the status as an
-- Update comment and takes its importance; otherwise the status is a new post on the publisher's wall.
-- Notifications: MentionedInPost, MentionedOwnedAsset, AppUpdateStatus (owner of the publisher),
-- AppUpdateBookmarkedStory (users who bookmarked the post).
CREATE FUNCTION dbo.p_AddStatusPost(applicationid integer, publishertype integer DEFAULT NULL,
    publisher text DEFAULT NULL, correlationid text DEFAULT NULL, importance smallint DEFAULT 0,
    text text DEFAULT NULL, vars text DEFAULT NULL, mentionxml text DEFAULT NULL,
    INOUT postid integer DEFAULT NULL, INOUT commentid integer DEFAULT NULL, INOUT "timestamp" timestamp DEFAULT NULL,
    INOUT publisherid integer DEFAULT NULL, INOUT iscomment boolean DEFAULT NULL) AS $$
#variable_conflict use_column
DECLARE
    v_app integer := p_AddStatusPost.applicationid;
    v_name text := nullif(trim(p_AddStatusPost.publisher), '');
    v_corr text := nullif(p_AddStatusPost.correlationid, '');
    v_imp smallint := coalesce(p_AddStatusPost.importance, 0);
    v_now timestamp := clock_timestamp() AT TIME ZONE 'utc';
    v_pub integer;
    v_post integer;
    v_comment integer;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.Application a WHERE a.Id = v_app) THEN
        RAISE EXCEPTION 'Application % not found.', v_app;
    END IF;
    IF v_name IS NULL THEN
        v_pub := v_app;
    ELSIF p_AddStatusPost.publishertype = 3 THEN  -- User
        v_pub := coalesce((SELECT au.UserId FROM dbo.ApplicationUser au WHERE au.AppId = v_app AND lower(au.AppUser) = lower(v_name)),
                          (SELECT d.Id FROM dbo.DirectoryObject d WHERE d.Type = 3 AND lower(d.Name) = lower(v_name)));
        IF v_pub IS NULL THEN
            RAISE EXCEPTION 'User % of application % not found.', v_name, v_app;
        END IF;
    ELSIF p_AddStatusPost.publishertype = 2 THEN  -- Asset
        v_pub := coalesce((SELECT aa.AssetId FROM dbo.ApplicationAsset aa WHERE aa.AppId = v_app AND aa.AssetName = v_name),
                          (SELECT d.Id FROM dbo.DirectoryObject d WHERE d.Type = 2 AND d.Name = v_name));
        IF v_pub IS NULL THEN
            INSERT INTO dbo.DirectoryObject (Type, Name, ShortName, Alias, ImageId)
            VALUES (2, v_name, dbo.fn_UniqueShortName(regexp_replace(v_name, '[^[:alnum:]_-]', '', 'g')), v_name, 2)  -- Asset
            RETURNING Id INTO v_pub;
        END IF;
        INSERT INTO dbo.ApplicationAsset (AppId, AssetId, AssetName) VALUES (v_app, v_pub, v_name) ON CONFLICT DO NOTHING;
    ELSE
        v_pub := coalesce((SELECT d.Id FROM dbo.DirectoryObject d WHERE d.Type = 1 AND d.Name = v_name), v_app);  -- Application
    END IF;

    IF v_corr IS NOT NULL THEN
        v_post := (SELECT max(p.PostId) FROM dbo.Post p
                   WHERE p.AppId = v_app AND p.SourceId = v_pub AND p.CorrelationId = v_corr);
    END IF;
    IF v_post IS NULL THEN
        v_post := nextval(pg_get_serial_sequence('dbo.comment', 'commentid'));
        v_comment := v_post;
        INSERT INTO dbo.Post (PostId, CommentId, WallId, SourceId, AppId, IsPrivate, Importance, PublisherType,
                              Publisher, CorrelationId, CreatedUTC, LastActivityUTC)
        VALUES (v_post, v_post, v_pub, v_pub, v_app, false, v_imp, p_AddStatusPost.publishertype, v_name, v_corr, v_now, v_now);
        INSERT INTO dbo.Comment (CommentId, PostId, SourceId, Importance, ActivityType, Text, Vars, CreatedUTC)
        VALUES (v_post, v_post, v_pub, v_imp, 1, coalesce(p_AddStatusPost.text, ''), p_AddStatusPost.vars, v_now);  -- Story
        iscomment := false;
    ELSE
        INSERT INTO dbo.Comment (PostId, SourceId, Importance, ActivityType, Text, Vars, CreatedUTC)
        VALUES (v_post, v_pub, v_imp, 3, coalesce(p_AddStatusPost.text, ''), p_AddStatusPost.vars, v_now)  -- Update
        RETURNING CommentId INTO v_comment;
        UPDATE dbo.Post p SET Importance = v_imp, LastActivityUTC = v_now, LastUpdateUTC = v_now WHERE p.PostId = v_post;
        iscomment := true;
    END IF;
    INSERT INTO dbo.Mention (CommentId, PostId, ObjectId) SELECT v_comment, v_post, m.ObjectId FROM dbo.fn_MentionIds(p_AddStatusPost.mentionxml) m;

    INSERT INTO dbo.Notification (ActivityTime, Activity, SourceId, TargetId, RecipientId, WallId, PostId, CommentId)
    SELECT DISTINCT ON (c.Recipient) v_now, c.Activity, v_pub, c.Target, c.Recipient, v_pub, v_post,
           CASE WHEN iscomment THEN v_comment END
    FROM (SELECT 1 AS Prio, 13 AS Activity, m.ObjectId AS Recipient, v_pub AS Target        -- MentionedInPost
          FROM dbo.Mention m WHERE m.CommentId = v_comment
          UNION ALL
          SELECT 2, 14, o.OwnerId, o.Id FROM dbo.Mention m                                   -- MentionedOwnedAsset
          JOIN dbo.DirectoryObject o ON o.Id = m.ObjectId AND o.Type IN (1, 2)
          WHERE m.CommentId = v_comment
          UNION ALL
          SELECT 3, 16, d.OwnerId, v_pub FROM dbo.DirectoryObject d WHERE d.Id = v_pub       -- AppUpdateStatus
          UNION ALL
          SELECT 4, 17, b.UserId, v_pub FROM dbo.Bookmark b WHERE b.PostId = v_post) c      -- AppUpdateBookmarkedStory
    JOIN dbo.DirectoryObject u ON u.Id = c.Recipient AND u.Type = 3 AND NOT u.IsDeleted
    WHERE c.Recipient <> v_pub
    ORDER BY c.Recipient, c.Prio;

    postid := v_post;
    commentid := v_comment;
    "timestamp" := v_now;
    publisherid := v_pub;
END;
$$ LANGUAGE plpgsql;

-- Deletes a comment with its likes, mentions and notifications; a post's root comment deletes the whole post.
CREATE FUNCTION dbo.p_DeleteComment(commentid integer) RETURNS void AS $$
#variable_conflict use_column
DECLARE
    v_post dbo.Post%ROWTYPE;
BEGIN
    SELECT p.* INTO v_post FROM dbo.Comment c JOIN dbo.Post p ON p.PostId = c.PostId
    WHERE c.CommentId = p_DeleteComment.commentid;
    IF NOT FOUND THEN
        RETURN;
    ELSIF v_post.CommentId = p_DeleteComment.commentid THEN
        DELETE FROM dbo.Post p WHERE p.PostId = v_post.PostId;
    ELSE
        DELETE FROM dbo.Comment c WHERE c.CommentId = p_DeleteComment.commentid;
        UPDATE dbo.Post p
        SET LastCommentUTC = (SELECT max(c.CreatedUTC) FROM dbo.Comment c WHERE c.PostId = p.PostId AND c.ActivityType = 2),
            LastUpdateUTC = (SELECT max(c.CreatedUTC) FROM dbo.Comment c WHERE c.PostId = p.PostId AND c.ActivityType = 3),
            LastActivityUTC = (SELECT max(c.CreatedUTC) FROM dbo.Comment c WHERE c.PostId = p.PostId)
        WHERE p.PostId = v_post.PostId;
    END IF;
END;
$$ LANGUAGE plpgsql;

-- One story with all its comments.
CREATE FUNCTION dbo.p_GetStory(userid integer, postid integer,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor) AS $$
    SELECT s.rs1, s.rs2, s.rs3, s.rs4 FROM dbo.fn_OpenStory(userid, postid, NULL, NULL) s;
$$ LANGUAGE sql;

-- One story with the latest @CommentCount comments, or up to @CommentCount from @TailCommentId on.
CREATE FUNCTION dbo.p_GetStoryPaged(userid integer, postid integer, tailcommentid integer DEFAULT NULL,
    commentcount integer DEFAULT 0, filter integer DEFAULT 0, INOUT more boolean DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor) AS $$
    SELECT s.more, s.rs1, s.rs2, s.rs3, s.rs4 FROM dbo.fn_OpenStory(userid, postid, tailcommentid, coalesce(commentcount, 0)) s;
$$ LANGUAGE sql;

-- Up to @CommentCount comments of the post of @RestartCommentId, from it (@Inclusive) or after it, and their likes.
CREATE FUNCTION dbo.p_GetStoryComments(restartcommentid integer, commentcount integer DEFAULT 0,
    inclusive boolean DEFAULT false, filter integer DEFAULT 0, INOUT more boolean DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_start integer := p_GetStoryComments.restartcommentid + CASE WHEN coalesce(p_GetStoryComments.inclusive, false) THEN 0 ELSE 1 END;
    v_all integer[];
    v_ids integer[];
BEGIN
    v_all := ARRAY(SELECT c.CommentId FROM dbo.Comment r
                   JOIN dbo.Post p ON p.PostId = r.PostId
                   JOIN dbo.Comment c ON c.PostId = r.PostId AND c.CommentId <> p.CommentId AND c.CommentId >= v_start
                   WHERE r.CommentId = p_GetStoryComments.restartcommentid
                   ORDER BY c.CommentId);
    v_ids := v_all[1:greatest(coalesce(p_GetStoryComments.commentcount, 0), 0)];
    more := cardinality(v_all) > cardinality(v_ids);
    OPEN rs1 FOR SELECT * FROM dbo.fn_CommentRows(v_ids);
    OPEN rs2 FOR SELECT l.CommentId, l.UserId FROM dbo.CommentLike l WHERE l.CommentId = ANY (v_ids)
                 ORDER BY l.CommentId, l.UserId;
END;
$$ LANGUAGE plpgsql;

-- The news feed of @UserId by last activity (@Filter = MostRecentFilter: 0 newest first, 1 oldest first).
CREATE FUNCTION dbo.p_GetMostRecentNews(userid integer, storycount integer, storyidcount integer,
    commentcount integer, filter integer DEFAULT 0, INOUT utc timestamp DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor, OUT rs5 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_GetMostRecentNews.userid;
    v_asc boolean := coalesce(p_GetMostRecentNews.filter, 0) = 1;
    v_ids integer[];
BEGIN
    utc := clock_timestamp() AT TIME ZONE 'utc';
    v_ids := ARRAY(SELECT p.PostId FROM dbo.Post p
                   WHERE dbo.fn_InNews(v_user, p.PostId) AND dbo.fn_CanSee(v_user, p.PostId)
                   ORDER BY CASE WHEN v_asc THEN coalesce(p.LastActivityUTC, p.CreatedUTC) END,
                            CASE WHEN v_asc THEN p.PostId END,
                            coalesce(p.LastActivityUTC, p.CreatedUTC) DESC, p.PostId DESC
                   LIMIT greatest(p_GetMostRecentNews.storycount, p_GetMostRecentNews.storyidcount, 0));
    SELECT * INTO rs1, rs2, rs3, rs4, rs5 FROM dbo.fn_OpenFeed(v_user, v_ids, p_GetMostRecentNews.storycount,
        p_GetMostRecentNews.storyidcount, p_GetMostRecentNews.commentcount);
END;
$$ LANGUAGE plpgsql;

-- All posts @CallerId may see, most active first (comments, updates and likes), then by last activity.
CREATE FUNCTION dbo.p_GetTopNews(callerid integer, storycount integer, storyidcount integer, commentcount integer,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor, OUT rs5 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_GetTopNews.callerid;
    v_ids integer[];
BEGIN
    v_ids := ARRAY(SELECT p.PostId FROM dbo.Post p
                   WHERE dbo.fn_CanSee(v_user, p.PostId)
                   ORDER BY (SELECT count(*) FROM dbo.Comment c WHERE c.PostId = p.PostId)
                            + (SELECT count(*) FROM dbo.CommentLike l WHERE l.PostId = p.PostId) DESC,
                            coalesce(p.LastActivityUTC, p.CreatedUTC) DESC, p.PostId DESC
                   LIMIT greatest(p_GetTopNews.storycount, p_GetTopNews.storyidcount, 0));
    SELECT * INTO rs1, rs2, rs3, rs4, rs5 FROM dbo.fn_OpenFeed(v_user, v_ids, p_GetTopNews.storycount,
        p_GetTopNews.storyidcount, p_GetTopNews.commentcount);
END;
$$ LANGUAGE plpgsql;

-- The posts on wall @ObjectId (for an application also its status posts on its assets), by last activity.
CREATE FUNCTION dbo.p_GetWall(userid integer, objectid integer, storycount integer, storyidcount integer,
    commentcount integer, filter integer DEFAULT 0, INOUT utc timestamp DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor, OUT rs5 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_GetWall.userid;
    v_ids integer[];
BEGIN
    utc := clock_timestamp() AT TIME ZONE 'utc';
    v_ids := ARRAY(SELECT p.PostId FROM dbo.Post p
                   WHERE (p.WallId = p_GetWall.objectid OR p.AppId = p_GetWall.objectid) AND dbo.fn_CanSee(v_user, p.PostId)
                   ORDER BY coalesce(p.LastActivityUTC, p.CreatedUTC) DESC, p.PostId DESC
                   LIMIT greatest(p_GetWall.storycount, p_GetWall.storyidcount, 0));
    SELECT * INTO rs1, rs2, rs3, rs4, rs5 FROM dbo.fn_OpenFeed(v_user, v_ids, p_GetWall.storycount,
        p_GetWall.storyidcount, p_GetWall.commentcount);
END;
$$ LANGUAGE plpgsql;

-- Posts @CallerId may see whose text or a comment's text matches the LIKE pattern @SearchFor (case-insensitive).
CREATE FUNCTION dbo.p_SearchPosts(callerid integer, searchfor text DEFAULT NULL, postfilter integer DEFAULT 0,
    followfilter integer DEFAULT 0, storycount integer DEFAULT 0, storyidcount integer DEFAULT 0,
    commentcount integer DEFAULT 0, INOUT utc timestamp DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor, OUT rs5 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_SearchPosts.callerid;
    v_ids integer[];
BEGIN
    utc := clock_timestamp() AT TIME ZONE 'utc';
    v_ids := ARRAY(SELECT p.PostId FROM dbo.Post p
                   WHERE EXISTS (SELECT 1 FROM dbo.Comment c WHERE c.PostId = p.PostId
                                 AND c.Text ILIKE coalesce(p_SearchPosts.searchfor, '%'))
                     AND dbo.fn_CanSee(v_user, p.PostId)
                   ORDER BY coalesce(p.LastActivityUTC, p.CreatedUTC) DESC, p.PostId DESC
                   LIMIT greatest(p_SearchPosts.storycount, p_SearchPosts.storyidcount, 0));
    SELECT * INTO rs1, rs2, rs3, rs4, rs5 FROM dbo.fn_OpenFeed(v_user, v_ids, p_SearchPosts.storycount,
        p_SearchPosts.storyidcount, p_SearchPosts.commentcount);
END;
$$ LANGUAGE plpgsql;

-- The requested stories (<Esses><C id=".."/><S id=".."/></Esses>) that @UserId may see, with comment tails.
CREATE FUNCTION dbo.p_GetStorySummaries(userid integer, storyidxml text DEFAULT NULL, commentcount integer DEFAULT 0,
    utc timestamp DEFAULT NULL, OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_GetStorySummaries.userid;
    v_ids integer[];
    v_rs1 refcursor;
BEGIN
    v_ids := ARRAY(SELECT k.Id FROM (SELECT DISTINCT ON (x::text) trim(x::text)::integer AS Id, o
                                     FROM unnest(xpath('/Esses/*/@id', regexp_replace(p_GetStorySummaries.storyidxml,
                                                 '^\s*<\?xml[^>]*\?>', '')::xml)) WITH ORDINALITY AS t(x, o)
                                     ORDER BY x::text, o) k
                   WHERE dbo.fn_CanSee(v_user, k.Id)
                   ORDER BY k.o);
    SELECT * INTO v_rs1, rs1, rs2, rs3, rs4
    FROM dbo.fn_OpenFeed(v_user, v_ids, cardinality(v_ids), 0, p_GetStorySummaries.commentcount);
    CLOSE v_rs1;
END;
$$ LANGUAGE plpgsql;

-- Activity per time slice of [@StartDate, @EndDate) in @UserId's news feed (@FeedType 0) or on wall @ObjectId
-- (@FeedType 1; -1 = the user's own wall); a news feed with @ObjectId <> -1 is limited to posts on or by it.
-- Columns: slice, new stories, new stories on or by @ObjectId, all activity (stories, comments and updates),
-- updates, all activity again (the service reads column 5 for a news feed with @Filter 1, which as a
-- MostRecentFilter only sets the order, so both columns carry the same count).
CREATE FUNCTION dbo.p_GetActivityTimeline(userid integer, objectid integer, feedtype integer, startdate timestamp,
    enddate timestamp, slices integer, filter integer DEFAULT 0) RETURNS TABLE (
    Slice integer, Stories integer, ScopedStories integer, Activity integer, Updates integer, Activity2 integer) AS $$
    WITH q AS (
        SELECT p_GetActivityTimeline.userid AS u, coalesce(p_GetActivityTimeline.objectid, -1) AS o,
               p_GetActivityTimeline.feedtype AS f, p_GetActivityTimeline.startdate AS s,
               p_GetActivityTimeline.enddate AS e, p_GetActivityTimeline.slices AS k),
    a AS (
        SELECT least(floor(extract(epoch FROM c.CreatedUTC - q.s) * q.k / extract(epoch FROM q.e - q.s))::integer,
                     q.k - 1) AS n,
               c.ActivityType AS t, q.o IN (-1, p.WallId, p.SourceId) AS scoped
        FROM q
        JOIN dbo.Comment c ON c.CreatedUTC >= q.s AND c.CreatedUTC < q.e AND q.e > q.s
        JOIN dbo.Post p ON p.PostId = c.PostId
        WHERE dbo.fn_CanSee(q.u, p.PostId)
          AND CASE WHEN q.f = 1  -- Wall
                   THEN p.WallId = CASE WHEN q.o = -1 THEN q.u ELSE q.o END
                   ELSE dbo.fn_InNews(q.u, p.PostId) AND q.o IN (-1, p.WallId, p.SourceId) END)
    SELECT s.n,
           count(a.t) FILTER (WHERE a.t = 1)::integer,
           count(a.t) FILTER (WHERE a.t = 1 AND a.scoped)::integer,
           count(a.t)::integer,
           count(a.t) FILTER (WHERE a.t = 3)::integer,
           count(a.t)::integer
    FROM generate_series(0, p_GetActivityTimeline.slices - 1) AS s(n)
    LEFT JOIN a ON a.n = s.n
    GROUP BY s.n
    ORDER BY s.n;
$$ LANGUAGE sql STABLE;

-- The news feed of @UserId limited to posts published up to @EndDate, by publication time
-- (@Filter = MostRecentFilter: 0 newest first, 1 oldest first).
CREATE FUNCTION dbo.p_GetNewsForTimePeriod(userid integer, storycount integer, storyidcount integer,
    commentcount integer, filter integer DEFAULT 0, enddate timestamp DEFAULT NULL, INOUT utc timestamp DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor, OUT rs5 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_GetNewsForTimePeriod.userid;
    v_asc boolean := coalesce(p_GetNewsForTimePeriod.filter, 0) = 1;
    v_ids integer[];
BEGIN
    utc := clock_timestamp() AT TIME ZONE 'utc';
    v_ids := ARRAY(SELECT p.PostId FROM dbo.Post p
                   WHERE p.CreatedUTC <= coalesce(p_GetNewsForTimePeriod.enddate, utc)
                     AND dbo.fn_InNews(v_user, p.PostId) AND dbo.fn_CanSee(v_user, p.PostId)
                   ORDER BY CASE WHEN v_asc THEN p.CreatedUTC END, CASE WHEN v_asc THEN p.PostId END,
                            p.CreatedUTC DESC, p.PostId DESC
                   LIMIT greatest(p_GetNewsForTimePeriod.storycount, p_GetNewsForTimePeriod.storyidcount, 0));
    SELECT * INTO rs1, rs2, rs3, rs4, rs5 FROM dbo.fn_OpenFeed(v_user, v_ids, p_GetNewsForTimePeriod.storycount,
        p_GetNewsForTimePeriod.storyidcount, p_GetNewsForTimePeriod.commentcount);
END;
$$ LANGUAGE plpgsql;

-- The wall of @ObjectId (as p_GetWall) limited to posts published up to @EndDate, by publication time
-- (@Order = StoryOrder: 0 newest first, 1 oldest first).
CREATE FUNCTION dbo.p_GetWallForTimePeriod(userid integer, objectid integer, storycount integer, storyidcount integer,
    commentcount integer, "order" integer DEFAULT 0, filter integer DEFAULT 0, enddate timestamp DEFAULT NULL,
    INOUT utc timestamp DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor, OUT rs5 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_GetWallForTimePeriod.userid;
    v_asc boolean := coalesce(p_GetWallForTimePeriod."order", 0) = 1;
    v_ids integer[];
BEGIN
    utc := clock_timestamp() AT TIME ZONE 'utc';
    v_ids := ARRAY(SELECT p.PostId FROM dbo.Post p
                   WHERE (p.WallId = p_GetWallForTimePeriod.objectid OR p.AppId = p_GetWallForTimePeriod.objectid)
                     AND p.CreatedUTC <= coalesce(p_GetWallForTimePeriod.enddate, utc)
                     AND dbo.fn_CanSee(v_user, p.PostId)
                   ORDER BY CASE WHEN v_asc THEN p.CreatedUTC END, CASE WHEN v_asc THEN p.PostId END,
                            p.CreatedUTC DESC, p.PostId DESC
                   LIMIT greatest(p_GetWallForTimePeriod.storycount, p_GetWallForTimePeriod.storyidcount, 0));
    SELECT * INTO rs1, rs2, rs3, rs4, rs5 FROM dbo.fn_OpenFeed(v_user, v_ids, p_GetWallForTimePeriod.storycount,
        p_GetWallForTimePeriod.storyidcount, p_GetWallForTimePeriod.commentcount);
END;
$$ LANGUAGE plpgsql;
