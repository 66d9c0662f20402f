SET search_path = dbo, public;
-- Bookmarks, favorites, followers/followings, story follows and likes.
-- DirectoryObjectType: 1 = Application, 2 = Asset, 3 = User.
-- NotificationActivity: 2 = FollowsYou, 3 = FollowsAssetYouOwn, 12 = LikesComment.

-- An XML parameter (utf-16 declaration stripped) as xml; NULL as an empty list.
CREATE FUNCTION dbo.fn_Xml(in_xml text) RETURNS xml AS $$
    SELECT regexp_replace(coalesce(in_xml, '<List />'), '^\s*<\?xml[^>]*\?>', '')::xml;
$$ LANGUAGE sql STABLE;

-- Bookmarks ------------------------------------------------------------------------------------------------

-- A bookmark that is already there is kept as it is.
CREATE FUNCTION dbo.p_AddBookmark(userid integer, postid integer) RETURNS void AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.Post p WHERE p.PostId = p_AddBookmark.postid) THEN
        RAISE EXCEPTION 'Post % not found.', p_AddBookmark.postid;
    END IF;
    INSERT INTO dbo.Bookmark (UserId, PostId) VALUES (p_AddBookmark.userid, p_AddBookmark.postid)
    ON CONFLICT DO NOTHING;
END;
$$ LANGUAGE plpgsql;

-- Removing a bookmark that is not there does nothing.
CREATE FUNCTION dbo.p_DeleteBookmark(userid integer, postid integer) RETURNS void AS $$
    DELETE FROM dbo.Bookmark b WHERE b.UserId = p_DeleteBookmark.userid AND b.PostId = p_DeleteBookmark.postid;
$$ LANGUAGE sql;

CREATE FUNCTION dbo.p_GetBookmarkCount(userid integer) RETURNS integer AS $$
    SELECT count(*)::integer FROM dbo.Bookmark b WHERE b.UserId = p_GetBookmarkCount.userid;
$$ LANGUAGE sql STABLE;

-- The stories @UserId bookmarked and may see, by bookmark time (@Order = StoryOrder: 0 newest first, 1 oldest
-- first), in the five feed result sets.
CREATE FUNCTION dbo.p_GetBookmarkedStories(userid integer, storycount integer, storyidcount integer,
    commentcount integer, "order" integer DEFAULT 0, INOUT utc timestamp DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor, OUT rs5 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_GetBookmarkedStories.userid;
    v_asc boolean := coalesce(p_GetBookmarkedStories."order", 0) = 1;
    v_ids integer[];
BEGIN
    utc := clock_timestamp() AT TIME ZONE 'utc';
    v_ids := ARRAY(SELECT b.PostId FROM dbo.Bookmark b
                   WHERE b.UserId = v_user AND dbo.fn_CanSee(v_user, b.PostId)
                   ORDER BY CASE WHEN v_asc THEN b.CreatedUTC END, CASE WHEN v_asc THEN b.PostId END,
                            b.CreatedUTC DESC, b.PostId DESC
                   LIMIT greatest(p_GetBookmarkedStories.storycount, p_GetBookmarkedStories.storyidcount, 0));
    SELECT * INTO rs1, rs2, rs3, rs4, rs5 FROM dbo.fn_OpenFeed(v_user, v_ids, p_GetBookmarkedStories.storycount,
        p_GetBookmarkedStories.storyidcount, p_GetBookmarkedStories.commentcount);
END;
$$ LANGUAGE plpgsql;

-- Favorites ------------------------------------------------------------------------------------------------

-- Favorite rows: user, object, name, alias (may be NULL), type name (user types start with "U"), image id.
CREATE FUNCTION dbo.fn_FavoriteRows(in_userid integer, in_objectid integer) RETURNS TABLE (
    FavUserId integer, FavObjectId integer, ObjectName text, ObjectAlias text, ObjectType text, ObjectImageId integer) AS $$
    SELECT f.UserId, d.Id, d.Name, d.Alias,
           CASE d.Type WHEN 1 THEN 'Application' WHEN 2 THEN 'Asset' WHEN 3 THEN 'User' ELSE d.Type::text END,
           d.ImageId
    FROM dbo.Favorite f
    JOIN dbo.DirectoryObject d ON d.Id = f.ObjectId
    WHERE (in_userid IS NULL OR f.UserId = in_userid) AND (in_objectid IS NULL OR f.ObjectId = in_objectid)
    ORDER BY f.UserId, d.Type DESC, lower(dbo.fn_DisplayName(d.Alias, d.Name)), d.Id;
$$ LANGUAGE sql STABLE;

-- Adds the favorite (an existing one is kept) and returns its row; no row when the object does not exist or is
-- deleted.
CREATE FUNCTION dbo.p_AddFavorite(userid integer, objectid integer) RETURNS TABLE (
    FavUserId integer, FavObjectId integer, ObjectName text, ObjectAlias text, ObjectType text, ObjectImageId integer) AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE d.Id = p_AddFavorite.objectid AND NOT d.IsDeleted) THEN
        INSERT INTO dbo.Favorite (UserId, ObjectId) VALUES (p_AddFavorite.userid, p_AddFavorite.objectid)
        ON CONFLICT DO NOTHING;
    END IF;
    RETURN QUERY SELECT * FROM dbo.fn_FavoriteRows(p_AddFavorite.userid, p_AddFavorite.objectid);
END;
$$ LANGUAGE plpgsql;

-- Removing a favorite that is not there does nothing.
CREATE FUNCTION dbo.p_DeleteFavorite(userid integer, objectid integer) RETURNS void AS $$
    DELETE FROM dbo.Favorite f WHERE f.UserId = p_DeleteFavorite.userid AND f.ObjectId = p_DeleteFavorite.objectid;
$$ LANGUAGE sql;

-- The favorites of @UserId, of every user when NULL.
CREATE FUNCTION dbo.p_GetFavorites(userid integer DEFAULT NULL) RETURNS TABLE (
    FavUserId integer, FavObjectId integer, ObjectName text, ObjectAlias text, ObjectType text, ObjectImageId integer) AS $$
    SELECT * FROM dbo.fn_FavoriteRows(p_GetFavorites.userid, NULL);
$$ LANGUAGE sql STABLE;

-- Followers and followings ---------------------------------------------------------------------------------

-- Follower rows: followed object, follower, follower's name, display name (never NULL) and image id.
CREATE FUNCTION dbo.fn_FollowerRows(in_userid integer, in_objectids integer[]) RETURNS TABLE (
    FollowedId integer, FollowerId integer, UserName text, UserAlias text, UserImageId integer) AS $$
    SELECT f.ObjectId, u.Id, u.Name, dbo.fn_DisplayName(u.Alias, u.Name), u.ImageId
    FROM dbo.Follower f
    JOIN dbo.DirectoryObject u ON u.Id = f.UserId
    WHERE (in_userid IS NULL OR f.UserId = in_userid) AND (in_objectids IS NULL OR f.ObjectId = ANY (in_objectids))
    ORDER BY f.ObjectId, lower(dbo.fn_DisplayName(u.Alias, u.Name)), u.Id;
$$ LANGUAGE sql STABLE;

-- @UserId follows every existing, not deleted object in @ObjectXML (<List><O Id="n" />...</List>) other than itself.
-- Returns the follower rows of @UserId for those objects, new or already there. A new follow notifies the
-- followed user (FollowsYou) or the owner of a followed application or asset (FollowsAssetYouOwn).
CREATE FUNCTION dbo.p_AddFollower(userid integer, objectxml text DEFAULT NULL) RETURNS TABLE (
    FollowedId integer, FollowerId integer, UserName text, UserAlias text, UserImageId integer) AS $$
#variable_conflict use_column
DECLARE
    v_user integer := p_AddFollower.userid;
    v_ids integer[];
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE d.Id = v_user AND d.Type = 3) THEN  -- User
        RAISE EXCEPTION 'User % not found.', v_user;
    END IF;
    v_ids := ARRAY(SELECT DISTINCT d.Id
                   FROM XMLTABLE('/List/O' PASSING (dbo.fn_Xml(p_AddFollower.objectxml)) COLUMNS v text PATH '@Id') x
                   JOIN dbo.DirectoryObject d ON trim(x.v) ~ '^[0-9]+$' AND d.Id = trim(x.v)::integer
                   WHERE d.Id <> v_user AND NOT d.IsDeleted);
    WITH added AS (
        INSERT INTO dbo.Follower (UserId, ObjectId) SELECT v_user, k.Id FROM unnest(v_ids) k(Id)
        ON CONFLICT DO NOTHING
        RETURNING ObjectId)
    INSERT INTO dbo.Notification (Activity, SourceId, TargetId, RecipientId)
    SELECT CASE WHEN o.Type = 3 THEN 2 ELSE 3 END, v_user, o.Id, r.Id  -- FollowsYou / FollowsAssetYouOwn
    FROM added a
    JOIN dbo.DirectoryObject o ON o.Id = a.ObjectId
    JOIN dbo.DirectoryObject r ON r.Id = CASE WHEN o.Type = 3 THEN o.Id ELSE o.OwnerId END
    WHERE r.Type = 3 AND NOT r.IsDeleted AND r.Id <> v_user;
    RETURN QUERY SELECT * FROM dbo.fn_FollowerRows(v_user, v_ids);
END;
$$ LANGUAGE plpgsql;

-- @UserId stops following @ObjectId; returns the removed follower row (none when there was none).
CREATE FUNCTION dbo.p_DeleteFollower(userid integer, objectid integer) RETURNS TABLE (
    FollowedId integer, FollowerId integer, UserName text, UserAlias text, UserImageId integer) AS $$
    WITH removed AS (
        DELETE FROM dbo.Follower f WHERE f.UserId = p_DeleteFollower.userid AND f.ObjectId = p_DeleteFollower.objectid
        RETURNING f.ObjectId, f.UserId)
    SELECT r.ObjectId, u.Id, u.Name, dbo.fn_DisplayName(u.Alias, u.Name), u.ImageId
    FROM removed r JOIN dbo.DirectoryObject u ON u.Id = r.UserId;
$$ LANGUAGE sql;

-- The followers of @ObjectId, all follow relations when NULL.
CREATE FUNCTION dbo.p_GetFollowers(objectid integer DEFAULT NULL) RETURNS TABLE (
    FollowedId integer, FollowerId integer, UserName text, UserAlias text, UserImageId integer) AS $$
    SELECT * FROM dbo.fn_FollowerRows(NULL, CASE WHEN p_GetFollowers.objectid IS NOT NULL THEN ARRAY[p_GetFollowers.objectid] END);
$$ LANGUAGE sql STABLE;

-- The objects @UserId follows (all follow relations when NULL): user, object, name, alias (may be NULL), image id.
CREATE FUNCTION dbo.p_GetFollowings(userid integer DEFAULT NULL) RETURNS TABLE (
    FollowerId integer, FollowedId integer, ObjectName text, ObjectAlias text, ObjectImageId integer) AS $$
    SELECT f.UserId, d.Id, d.Name, d.Alias, d.ImageId
    FROM dbo.Follower f
    JOIN dbo.DirectoryObject d ON d.Id = f.ObjectId
    WHERE p_GetFollowings.userid IS NULL OR f.UserId = p_GetFollowings.userid
    ORDER BY f.UserId, d.Type DESC, lower(dbo.fn_DisplayName(d.Alias, d.Name)), d.Id;
$$ LANGUAGE sql STABLE;

-- Story follows and likes ----------------------------------------------------------------------------------

-- @Follow true/false sets @UserId's explicit follow/unfollow of post @PostId; NULL drops the explicit choice and
-- restores the implied follow (author, wall user or commenter). With @Select the post's followers are returned.
CREATE FUNCTION dbo.p_SetFollowStory(postid integer, userid integer, follow boolean DEFAULT NULL,
    "select" boolean DEFAULT true) RETURNS TABLE (FollowerId integer) AS $$
#variable_conflict use_column
DECLARE
    v_post integer := p_SetFollowStory.postid;
    v_user integer := p_SetFollowStory.userid;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.Post p WHERE p.PostId = v_post) THEN
        RAISE EXCEPTION 'Post % not found.', v_post;
    END IF;
    IF p_SetFollowStory.follow IS NOT NULL THEN
        INSERT INTO dbo.StoryFollow (PostId, UserId, Follow, IsExplicit) VALUES (v_post, v_user, p_SetFollowStory.follow, true)
        ON CONFLICT (PostId, UserId) DO UPDATE SET Follow = excluded.Follow, IsExplicit = true;
    ELSE
        DELETE FROM dbo.StoryFollow s WHERE s.PostId = v_post AND s.UserId = v_user;
        INSERT INTO dbo.StoryFollow (PostId, UserId)
        SELECT v_post, v_user FROM dbo.Post p
        WHERE p.PostId = v_post
          AND EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE d.Id = v_user AND d.Type = 3)  -- User
          AND (v_user IN (p.SourceId, p.WallId)
               OR EXISTS (SELECT 1 FROM dbo.Comment c WHERE c.PostId = v_post AND c.SourceId = v_user));
    END IF;
    IF coalesce(p_SetFollowStory."select", true) THEN
        RETURN QUERY SELECT s.UserId FROM dbo.StoryFollow s WHERE s.PostId = v_post AND s.Follow ORDER BY s.UserId;
    END IF;
END;
$$ LANGUAGE plpgsql;

-- @Like true makes @UserId like comment @CommentId (a post's root comment: the story), false or NULL removes the
-- like. Returns the ids of the users who like the comment. A new like notifies the comment's author
-- (LikesComment; CommentId NULL for a like of the story). @PostId is not used (the comment gives the post).
CREATE FUNCTION dbo.p_SetLikeComment(commentid integer, userid integer, "like" boolean DEFAULT NULL,
    postid integer DEFAULT NULL) RETURNS TABLE (LikerId integer) AS $$
#variable_conflict use_column
DECLARE
    v_comment integer := p_SetLikeComment.commentid;
    v_user integer := p_SetLikeComment.userid;
    v_post dbo.Post%ROWTYPE;
    v_author integer;
BEGIN
    SELECT c.SourceId INTO v_author FROM dbo.Comment c WHERE c.CommentId = v_comment;
    SELECT p.* INTO v_post FROM dbo.Comment c JOIN dbo.Post p ON p.PostId = c.PostId WHERE c.CommentId = v_comment;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Comment % not found.', v_comment;
    END IF;
    IF coalesce(p_SetLikeComment."like", false) THEN
        INSERT INTO dbo.CommentLike (CommentId, UserId, PostId) VALUES (v_comment, v_user, v_post.PostId)
        ON CONFLICT DO NOTHING;
        IF FOUND THEN
            INSERT INTO dbo.Notification (Activity, SourceId, TargetId, RecipientId, WallId, PostId, CommentId)
            SELECT 12, v_user, v_post.WallId, u.Id, v_post.WallId, v_post.PostId,  -- LikesComment
                   CASE WHEN v_comment <> v_post.CommentId THEN v_comment END
            FROM dbo.DirectoryObject u
            WHERE u.Id = v_author AND u.Type = 3 AND NOT u.IsDeleted AND u.Id <> v_user
              AND dbo.fn_CanSee(u.Id, v_post.PostId);
        END IF;
    ELSE
        DELETE FROM dbo.CommentLike l WHERE l.CommentId = v_comment AND l.UserId = v_user;
    END IF;
    RETURN QUERY SELECT l.UserId FROM dbo.CommentLike l WHERE l.CommentId = v_comment ORDER BY l.UserId;
END;
$$ LANGUAGE plpgsql;
