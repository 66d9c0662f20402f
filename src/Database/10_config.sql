SET search_path = dbo, public;
-- Version, configuration, admin info, directory objects and object status.
-- DirectoryObjectType: 1 = Application, 2 = Asset, 3 = User (DirectoryType uses the same numbers for Asset and User).

CREATE FUNCTION dbo.fn_GetDatabaseVersion() RETURNS text AS $$
    SELECT coalesce((SELECT v.Version FROM dbo.DatabaseVersion v ORDER BY v.InstalledUTC DESC LIMIT 1), '0.0.0.0');
$$ LANGUAGE sql STABLE;

CREATE FUNCTION dbo.p_GetConfigInfo(name text DEFAULT NULL) RETURNS TABLE (Value text) AS $$
    SELECT c.Value FROM dbo.ConfigInfo c WHERE lower(c.Name) = lower(p_GetConfigInfo.name);
$$ LANGUAGE sql STABLE;

CREATE FUNCTION dbo.p_SetConfigInfo(name text, value text DEFAULT NULL) RETURNS void AS $$
    INSERT INTO dbo.ConfigInfo (Name, Value) VALUES (p_SetConfigInfo.name, p_SetConfigInfo.value)
    ON CONFLICT (lower(Name)) DO UPDATE SET Value = excluded.Value;
$$ LANGUAGE sql;

CREATE FUNCTION dbo.p_GetPulseAdminInfo() RETURNS TABLE (Name text, Email text, Phone text, Mobile text) AS $$
    SELECT a.Name, a.Email, a.Phone, a.Mobile FROM dbo.AdminInfo a;
$$ LANGUAGE sql STABLE;

CREATE FUNCTION dbo.p_SetPulseAdminInfo(name text DEFAULT NULL, email text DEFAULT NULL, phone text DEFAULT NULL,
    mobile text DEFAULT NULL) RETURNS void AS $$
    INSERT INTO dbo.AdminInfo (Id, Name, Email, Phone, Mobile)
    VALUES (1, p_SetPulseAdminInfo.name, p_SetPulseAdminInfo.email, p_SetPulseAdminInfo.phone, p_SetPulseAdminInfo.mobile)
    ON CONFLICT (Id) DO UPDATE SET Name = excluded.Name, Email = excluded.Email, Phone = excluded.Phone, Mobile = excluded.Mobile;
$$ LANGUAGE sql;

-- One directory object: set 1 = the object row; with "full" sets 2-7 = (ObjectId, value): notification count,
-- bookmark count, followings, followers, favorites, favorited; set 8 = application ids of an asset (column 0).
CREATE FUNCTION dbo.p_GetDirectoryObjectId(objectid integer DEFAULT NULL, "full" boolean DEFAULT false,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor,
    OUT rs5 refcursor, OUT rs6 refcursor, OUT rs7 refcursor, OUT rs8 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_id integer := p_GetDirectoryObjectId.objectid;
    v_full boolean := coalesce(p_GetDirectoryObjectId."full", false);
BEGIN
    OPEN rs1 FOR
        SELECT d.Id, d.Name, d.ShortName, d.Alias, d.IsDisabled, d.IsDeleted, d.OwnerId, d.Type,
               a.ApplicationType, u.FirstName, u.LastName, u.Title, u.WorkPhone, u.MobilePhone, a.Endpoint, d.ImageId
        FROM dbo.DirectoryObject d
        LEFT JOIN dbo.Application a ON a.Id = d.Id
        LEFT JOIN dbo.Users u ON u.Id = d.Id
        WHERE d.Id = v_id;
    OPEN rs2 FOR SELECT v_id, count(*)::integer FROM dbo.Notification n WHERE v_full AND n.RecipientId = v_id;
    OPEN rs3 FOR SELECT v_id, count(*)::integer FROM dbo.Bookmark b WHERE v_full AND b.UserId = v_id;
    OPEN rs4 FOR SELECT f.UserId, f.ObjectId FROM dbo.Follower f WHERE v_full AND f.UserId = v_id;
    OPEN rs5 FOR SELECT f.ObjectId, f.UserId FROM dbo.Follower f WHERE v_full AND f.ObjectId = v_id;
    OPEN rs6 FOR SELECT f.UserId, f.ObjectId FROM dbo.Favorite f WHERE v_full AND f.UserId = v_id;
    OPEN rs7 FOR SELECT f.ObjectId, f.UserId FROM dbo.Favorite f WHERE v_full AND f.ObjectId = v_id;
    OPEN rs8 FOR SELECT aa.AppId, aa.AssetId FROM dbo.ApplicationAsset aa WHERE v_full AND aa.AssetId = v_id;
END;
$$ LANGUAGE plpgsql;

-- Name lookup: an exact match wins over a case-insensitive one.
CREATE FUNCTION dbo.p_GetDirectoryObjectName(objectname text DEFAULT NULL, "full" boolean DEFAULT false,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor,
    OUT rs5 refcursor, OUT rs6 refcursor, OUT rs7 refcursor, OUT rs8 refcursor) AS $$
    SELECT * FROM dbo.p_GetDirectoryObjectId(
        (SELECT d.Id FROM dbo.DirectoryObject d WHERE lower(d.Name) = lower(p_GetDirectoryObjectName.objectname)
         ORDER BY d.Name = p_GetDirectoryObjectName.objectname DESC LIMIT 1),
        p_GetDirectoryObjectName."full");
$$ LANGUAGE sql;

-- Short names are unique and compared case-insensitively.
CREATE FUNCTION dbo.p_GetDirectoryObjectShortName(shortname text DEFAULT NULL, "full" boolean DEFAULT false,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor,
    OUT rs5 refcursor, OUT rs6 refcursor, OUT rs7 refcursor, OUT rs8 refcursor) AS $$
    SELECT * FROM dbo.p_GetDirectoryObjectId(
        (SELECT d.Id FROM dbo.DirectoryObject d WHERE lower(d.ShortName) = lower(p_GetDirectoryObjectShortName.shortname)),
        p_GetDirectoryObjectShortName."full");
$$ LANGUAGE sql;

-- Directory list. FollowFilter / FavoriteFilter: 0 = NoFilter/Everything, 1 = Followed/Favorited (by the caller),
-- 2 = NotFollowed/NotFavorited. With a caller, deleted objects are left out. Set 1 returns one row beyond
-- @PageSize when more exist; @Pages = number of pages (1 without paging). Sets 2-8 as in p_GetDirectoryObjectId,
-- keyed by object id in column 0 (set 8: asset id, application id).
CREATE FUNCTION dbo.p_GetDirectoryObjects(callerid integer DEFAULT NULL, objecttype integer DEFAULT NULL,
    followfilter integer DEFAULT NULL, favoritefilter integer DEFAULT NULL, namefilter text DEFAULT NULL,
    page integer DEFAULT NULL, pagesize integer DEFAULT NULL, "full" boolean DEFAULT false,
    INOUT pages integer DEFAULT NULL,
    OUT rs1 refcursor, OUT rs2 refcursor, OUT rs3 refcursor, OUT rs4 refcursor,
    OUT rs5 refcursor, OUT rs6 refcursor, OUT rs7 refcursor, OUT rs8 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_caller integer := p_GetDirectoryObjects.callerid;
    v_type integer := p_GetDirectoryObjects.objecttype;
    v_follow integer := coalesce(p_GetDirectoryObjects.followfilter, 0);
    v_fav integer := coalesce(p_GetDirectoryObjects.favoritefilter, 0);
    v_name text := p_GetDirectoryObjects.namefilter;
    v_size integer := p_GetDirectoryObjects.pagesize;
    v_full boolean := coalesce(p_GetDirectoryObjects."full", false);
    v_all integer[];
    v_ids integer[];
BEGIN
    SELECT coalesce(array_agg(x.Id ORDER BY x.SortKey, x.Id), '{}') INTO v_all
    FROM (SELECT d.Id, lower(coalesce(d.Alias, d.Name)) AS SortKey
          FROM dbo.DirectoryObject d
          LEFT JOIN dbo.Users u ON u.Id = d.Id
          WHERE (v_type IS NULL OR d.Type = v_type)
            AND (v_caller IS NULL OR NOT d.IsDeleted)
            AND (v_follow = 0 OR (v_follow = 1) = EXISTS
                    (SELECT 1 FROM dbo.Follower f WHERE f.UserId = v_caller AND f.ObjectId = d.Id))
            AND NOT (v_follow = 2 AND d.Id = v_caller)
            AND (v_fav = 0 OR (v_fav = 1) = EXISTS
                    (SELECT 1 FROM dbo.Favorite f WHERE f.UserId = v_caller AND f.ObjectId = d.Id))
            AND (v_name IS NULL OR d.Name ILIKE v_name OR d.ShortName ILIKE v_name OR d.Alias ILIKE v_name
                 OR u.FirstName ILIKE v_name OR u.LastName ILIKE v_name
                 OR (u.FirstName || ' ' || u.LastName) ILIKE v_name)) x;

    IF v_size IS NOT NULL AND v_size > 0 THEN
        v_ids := v_all[coalesce(p_GetDirectoryObjects.page, 0) * v_size + 1 : (coalesce(p_GetDirectoryObjects.page, 0) + 1) * v_size + 1];
        pages := greatest(1, (cardinality(v_all) + v_size - 1) / v_size);
    ELSE
        v_ids := v_all;
        pages := 1;
    END IF;

    OPEN rs1 FOR
        SELECT d.Id, d.Name, d.ShortName, d.Alias, d.IsDisabled, d.IsDeleted, d.OwnerId, d.Type,
               a.ApplicationType, u.FirstName, u.LastName, u.Title, u.WorkPhone, u.MobilePhone, a.Endpoint,
               greatest(d.LastActivityUTC, (SELECT max(c.CreatedUTC) FROM dbo.Comment c WHERE c.SourceId = d.Id)),
               d.ImageId
        FROM unnest(v_ids) WITH ORDINALITY AS k(Id, Ord)
        JOIN dbo.DirectoryObject d ON d.Id = k.Id
        LEFT JOIN dbo.Application a ON a.Id = d.Id
        LEFT JOIN dbo.Users u ON u.Id = d.Id
        ORDER BY k.Ord;
    OPEN rs2 FOR
        SELECT k.Id, (SELECT count(*)::integer FROM dbo.Notification n WHERE n.RecipientId = k.Id)
        FROM unnest(v_ids) AS k(Id) WHERE v_full;
    OPEN rs3 FOR
        SELECT k.Id, (SELECT count(*)::integer FROM dbo.Bookmark b WHERE b.UserId = k.Id)
        FROM unnest(v_ids) AS k(Id) WHERE v_full;
    OPEN rs4 FOR SELECT f.UserId, f.ObjectId FROM dbo.Follower f WHERE v_full AND f.UserId = ANY (v_ids) ORDER BY f.UserId;
    OPEN rs5 FOR SELECT f.ObjectId, f.UserId FROM dbo.Follower f WHERE v_full AND f.ObjectId = ANY (v_ids) ORDER BY f.ObjectId;
    OPEN rs6 FOR SELECT f.UserId, f.ObjectId FROM dbo.Favorite f WHERE v_full AND f.UserId = ANY (v_ids) ORDER BY f.UserId;
    OPEN rs7 FOR SELECT f.ObjectId, f.UserId FROM dbo.Favorite f WHERE v_full AND f.ObjectId = ANY (v_ids) ORDER BY f.ObjectId;
    OPEN rs8 FOR SELECT aa.AssetId, aa.AppId FROM dbo.ApplicationAsset aa WHERE v_full AND aa.AssetId = ANY (v_ids) ORDER BY aa.AssetId;
END;
$$ LANGUAGE plpgsql;

CREATE FUNCTION dbo.p_SetObjectStatus(objectid integer, disabled boolean, deleted boolean) RETURNS void AS $$
    UPDATE dbo.DirectoryObject d
    SET IsDisabled = p_SetObjectStatus.disabled,
        IsDeleted = p_SetObjectStatus.deleted,
        DeletedUTC = CASE WHEN NOT p_SetObjectStatus.deleted THEN NULL
                          ELSE coalesce(d.DeletedUTC, now() AT TIME ZONE 'utc') END
    WHERE d.Id = p_SetObjectStatus.objectid;
$$ LANGUAGE sql;

-- Application row (as p_GetApplication) + posts, last post, assets, followers, owner name.
CREATE FUNCTION dbo.p_GetApplicationSummary(id integer DEFAULT NULL) RETURNS TABLE (
    AppId integer, Name text, ShortName text, Alias text, OwnerId integer, IsDisabled boolean, IsDeleted boolean,
    Endpoint text, ApplicationType text, ImageId integer, NumberPosts integer, UTCLastPost timestamp,
    NumberAssets integer, NumberFollowers integer, OwnerName text) AS $$
    SELECT d.Id, d.Name, d.ShortName, coalesce(d.Alias, d.Name), d.OwnerId, d.IsDisabled, d.IsDeleted,
           a.Endpoint, a.ApplicationType, d.ImageId,
           (SELECT count(*)::integer FROM dbo.Post p WHERE p.AppId = d.Id OR p.WallId = d.Id),
           (SELECT max(p.CreatedUTC) FROM dbo.Post p WHERE p.AppId = d.Id OR p.WallId = d.Id),
           (SELECT count(*)::integer FROM dbo.ApplicationAsset aa WHERE aa.AppId = d.Id),
           (SELECT count(*)::integer FROM dbo.Follower f WHERE f.ObjectId = d.Id),
           (SELECT coalesce(o.Alias, o.Name) FROM dbo.DirectoryObject o WHERE o.Id = d.OwnerId)
    FROM dbo.DirectoryObject d
    JOIN dbo.Application a ON a.Id = d.Id
    WHERE p_GetApplicationSummary.id IS NULL OR d.Id = p_GetApplicationSummary.id
    ORDER BY lower(d.Name), d.Id;
$$ LANGUAGE sql STABLE;

-- Per-user statistics; column 6 (short name) is not read by the service. TotalLikes = likes the user gave.
CREATE FUNCTION dbo.p_GetUserSummary(userid integer DEFAULT NULL) RETURNS TABLE (
    Id integer, FirstName text, LastName text, Disabled boolean, Deleted boolean, Email text, ShortName text,
    TotalPosts integer, TotalComments integer, TotalLikes integer, LastActivity timestamp,
    TotalFollowers integer, TotalFollowing integer) AS $$
    SELECT d.Id, u.FirstName, u.LastName, d.IsDisabled, d.IsDeleted, d.Name, d.ShortName,
           (SELECT count(*)::integer FROM dbo.Post p WHERE p.SourceId = d.Id),
           (SELECT count(*)::integer FROM dbo.Comment c JOIN dbo.Post p ON p.PostId = c.PostId
            WHERE c.SourceId = d.Id AND c.CommentId <> p.CommentId),
           (SELECT count(*)::integer FROM dbo.CommentLike l WHERE l.UserId = d.Id),
           greatest(d.LastActivityUTC, (SELECT max(c.CreatedUTC) FROM dbo.Comment c WHERE c.SourceId = d.Id)),
           (SELECT count(*)::integer FROM dbo.Follower f WHERE f.ObjectId = d.Id),
           (SELECT count(*)::integer FROM dbo.Follower f WHERE f.UserId = d.Id)
    FROM dbo.DirectoryObject d
    JOIN dbo.Users u ON u.Id = d.Id
    WHERE p_GetUserSummary.userid IS NULL OR d.Id = p_GetUserSummary.userid
    ORDER BY lower(d.Name), d.Id;
$$ LANGUAGE sql STABLE;
