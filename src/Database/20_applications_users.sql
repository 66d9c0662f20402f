SET search_path = dbo, public;
-- Applications, assets, users, application users (sign-in mapping and SIDs) and images.
-- DirectoryObjectType: 1 = Application, 2 = Asset, 3 = User. An object without an image of its own has
-- ImageId = its DirectoryObjectType number. ImageType: 1 = Bitmap, 2 = Gif, 3 = Jpeg, 4 = Png.

-- A short name not yet used by any directory object: the base, else the base followed by 2, 3, ...
CREATE FUNCTION dbo.fn_UniqueShortName(base text) RETURNS text AS $$
DECLARE
    v_base text := coalesce(nullif(base, ''), 'object');
    v_name text := v_base;
    v_n integer := 1;
BEGIN
    WHILE EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE lower(d.ShortName) = lower(v_name)) LOOP
        v_n := v_n + 1;
        v_name := v_base || v_n;
    END LOOP;
    RETURN v_name;
END;
$$ LANGUAGE plpgsql;

-- Registers an application; registering an existing application name again updates it and returns its id.
CREATE FUNCTION dbo.p_AddApplication(name text DEFAULT NULL, alias text DEFAULT NULL, owner integer DEFAULT NULL,
    endpoint text DEFAULT NULL, applicationtype text DEFAULT NULL, largeimage bytea DEFAULT NULL,
    INOUT id integer DEFAULT NULL, INOUT imageid integer DEFAULT NULL) AS $$
#variable_conflict use_column
DECLARE
    v_name text := nullif(trim(p_AddApplication.name), '');
    v_alias text := coalesce(nullif(trim(p_AddApplication.alias), ''), nullif(trim(p_AddApplication.name), ''));
    v_image bytea := p_AddApplication.largeimage;
    v_type smallint;
BEGIN
    IF v_name IS NULL OR coalesce(p_AddApplication.endpoint, '') = '' THEN
        RAISE EXCEPTION 'Application name and endpoint are required.';
    END IF;
    id := (SELECT d.Id FROM dbo.DirectoryObject d WHERE d.Name = v_name);
    IF id IS NULL THEN
        INSERT INTO dbo.DirectoryObject (Type, Name, ShortName, Alias, OwnerId, ImageId)
        VALUES (1, v_name, dbo.fn_UniqueShortName(regexp_replace(v_alias, '[^[:alnum:]_-]', '', 'g')), v_alias,
                p_AddApplication.owner, 1)  -- Application
        RETURNING Id INTO id;
        INSERT INTO dbo.Application (Id, Endpoint, ApplicationType)
        VALUES (id, p_AddApplication.endpoint, coalesce(p_AddApplication.applicationtype, ''));
    ELSIF NOT EXISTS (SELECT 1 FROM dbo.Application a WHERE a.Id = p_AddApplication.id) THEN
        RAISE EXCEPTION 'The name % is already used by another directory object.', v_name;
    ELSE
        UPDATE dbo.DirectoryObject d SET Alias = v_alias, OwnerId = coalesce(p_AddApplication.owner, d.OwnerId)
        WHERE d.Id = p_AddApplication.id;
        UPDATE dbo.Application a SET Endpoint = p_AddApplication.endpoint,
            ApplicationType = coalesce(p_AddApplication.applicationtype, a.ApplicationType)
        WHERE a.Id = p_AddApplication.id;
    END IF;
    IF v_image IS NOT NULL THEN
        v_type := CASE WHEN substring(v_image FROM 1 FOR 3) = '\x474946'::bytea THEN 2     -- Gif
                       WHEN substring(v_image FROM 1 FOR 2) = '\xffd8'::bytea THEN 3       -- Jpeg
                       WHEN substring(v_image FROM 1 FOR 2) = '\x424d'::bytea THEN 1       -- Bitmap
                       ELSE 4 END;                                                         -- Png
        DELETE FROM dbo.Image i WHERE i.ObjectId = p_AddApplication.id;
        INSERT INTO dbo.Image (ObjectId, Type, Data) VALUES (p_AddApplication.id, v_type, v_image) RETURNING Id INTO imageid;
        UPDATE dbo.DirectoryObject d SET ImageId = p_AddApplication.imageid WHERE d.Id = p_AddApplication.id;
    ELSE
        imageid := (SELECT d.ImageId FROM dbo.DirectoryObject d WHERE d.Id = p_AddApplication.id);
    END IF;
END;
$$ LANGUAGE plpgsql;

CREATE FUNCTION dbo.p_GetApplication(id integer DEFAULT NULL, name text DEFAULT NULL, alias text DEFAULT NULL,
    page integer DEFAULT NULL, pagesize integer DEFAULT NULL) RETURNS TABLE (
    AppId integer, AppName text, ShortName text, AppAlias text, OwnerId integer, IsDisabled boolean, IsDeleted boolean,
    Endpoint text, ApplicationType text, ImageId integer) AS $$
    SELECT d.Id, d.Name, d.ShortName, coalesce(d.Alias, d.Name), d.OwnerId, d.IsDisabled, d.IsDeleted,
           a.Endpoint, a.ApplicationType, d.ImageId
    FROM dbo.DirectoryObject d
    JOIN dbo.Application a ON a.Id = d.Id
    WHERE (p_GetApplication.id IS NULL OR d.Id = p_GetApplication.id)
      AND (p_GetApplication.name IS NULL OR d.Name ILIKE p_GetApplication.name)
      AND (p_GetApplication.alias IS NULL OR d.Alias ILIKE p_GetApplication.alias)
    ORDER BY coalesce(lower(d.Name) = lower(p_GetApplication.name) OR lower(d.Alias) = lower(p_GetApplication.alias), false) DESC,
             lower(d.Name), d.Id
    -- a page holds @PageSize rows plus one more when more exist
    OFFSET CASE WHEN p_GetApplication.pagesize > 0 THEN coalesce(p_GetApplication.page, 0) * p_GetApplication.pagesize ELSE 0 END
    LIMIT CASE WHEN p_GetApplication.pagesize > 0 THEN p_GetApplication.pagesize + 1 END;
$$ LANGUAGE sql STABLE;

-- Changes name, short name, alias and owner of any directory object (a NULL or blank name/short name and a
-- NULL alias keep the old value; a NULL owner clears it) and notifies (Data = @ChangeDesc) when something changed:
-- followers of a user (ChangeFollowedUser, source = the user), followers of an asset/application
-- (ChangeFollowedAsset, source = @UserId), the new owner (ChangeAssetOwner) and the previous owner (ChangeAssetNotOwner).
CREATE FUNCTION dbo.p_UpdateObject(userid integer, id integer, name text DEFAULT NULL, shortname text DEFAULT NULL,
    alias text DEFAULT NULL, owner integer DEFAULT NULL, changedesc text DEFAULT NULL) RETURNS void AS $$
#variable_conflict use_column
DECLARE
    v_id integer := p_UpdateObject.id;
    v_owner integer := p_UpdateObject.owner;
    v_desc text := nullif(p_UpdateObject.changedesc, '');
    v_old dbo.DirectoryObject%ROWTYPE;
    v_source integer;
    v_ownerchanged boolean;
BEGIN
    SELECT * INTO v_old FROM dbo.DirectoryObject d WHERE d.Id = v_id FOR UPDATE;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Directory object % not found.', v_id;
    END IF;
    UPDATE dbo.DirectoryObject d
    SET Name = coalesce(nullif(trim(p_UpdateObject.name), ''), d.Name),
        ShortName = coalesce(nullif(trim(p_UpdateObject.shortname), ''), d.ShortName),
        Alias = coalesce(p_UpdateObject.alias, d.Alias),
        OwnerId = v_owner,
        ChangeDesc = coalesce(v_desc, d.ChangeDesc),
        ChangedUTC = CASE WHEN v_desc IS NULL THEN d.ChangedUTC ELSE now() AT TIME ZONE 'utc' END
    WHERE d.Id = v_id;
    IF v_desc IS NULL THEN
        RETURN;
    END IF;
    v_source := coalesce((SELECT d.Id FROM dbo.DirectoryObject d WHERE d.Id = p_UpdateObject.userid), v_id);
    v_ownerchanged := v_old.OwnerId IS DISTINCT FROM v_owner;
    IF v_old.Type = 3 THEN
        INSERT INTO dbo.Notification (Activity, SourceId, TargetId, RecipientId, Data)
        SELECT 18, v_id, v_id, f.UserId, v_desc  -- ChangeFollowedUser
        FROM dbo.Follower f WHERE f.ObjectId = v_id AND f.UserId <> v_id;
    ELSE
        INSERT INTO dbo.Notification (Activity, SourceId, TargetId, RecipientId, Data)
        SELECT 19, v_source, v_id, f.UserId, v_desc  -- ChangeFollowedAsset
        FROM dbo.Follower f
        WHERE f.ObjectId = v_id AND f.UserId <> v_source
          AND NOT (v_ownerchanged AND f.UserId IN (coalesce(v_owner, 0), coalesce(v_old.OwnerId, 0)));
    END IF;
    IF v_ownerchanged THEN
        INSERT INTO dbo.Notification (Activity, SourceId, TargetId, RecipientId, Data)
        SELECT 20, v_source, v_id, v_owner, v_desc  -- ChangeAssetOwner
        WHERE v_owner IS NOT NULL AND v_owner <> v_source;
        INSERT INTO dbo.Notification (Activity, SourceId, TargetId, RecipientId, Data)
        SELECT 21, v_source, v_id, v_old.OwnerId, v_desc  -- ChangeAssetNotOwner
        WHERE v_old.OwnerId IS NOT NULL AND v_old.OwnerId <> v_source;
    END IF;
END;
$$ LANGUAGE plpgsql;

-- @AssetXML (written by the application; a NULL document changes nothing):
--   <Assets><Asset Name="key" Id="17" Alias="Friendly name"><Permission Sid="S-1-5-21-..." Rights="3" /></Asset></Assets>
-- Name is the application's key of the asset (required), Id its own asset id, Alias the display name, and each
-- Permission gives the Permission flags that role/SID has on the asset. Assets are directory objects shared by
-- name across applications; mappings and permissions not in the document are removed.
CREATE FUNCTION dbo.p_SyncApplicationAssetMappings(applicationid integer, assetxml text DEFAULT NULL) RETURNS void AS $$
#variable_conflict use_column
DECLARE
    v_app integer := p_SyncApplicationAssetMappings.applicationid;
    v_doc xml;
    v_assetid integer;
    v_type smallint;
    r record;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.Application a WHERE a.Id = v_app) THEN
        RAISE EXCEPTION 'Application % not found.', v_app;
    END IF;
    IF p_SyncApplicationAssetMappings.assetxml IS NULL THEN
        RETURN;
    END IF;
    v_doc := regexp_replace(p_SyncApplicationAssetMappings.assetxml, '^\s*<\?xml[^>]*\?>', '')::xml;
    FOR r IN SELECT DISTINCT ON (x.Name) trim(x.Name) AS Name, x.AppAssetId, nullif(trim(x.Alias), '') AS Alias
             FROM XMLTABLE('//Asset' PASSING v_doc COLUMNS Name text PATH '@Name', AppAssetId integer PATH '@Id',
                           Alias text PATH '@Alias') x
             WHERE nullif(trim(x.Name), '') IS NOT NULL LOOP
        v_assetid := (SELECT aa.AssetId FROM dbo.ApplicationAsset aa WHERE aa.AppId = v_app AND aa.AssetName = r.Name);
        IF v_assetid IS NULL THEN
            SELECT d.Id, d.Type INTO v_assetid, v_type FROM dbo.DirectoryObject d WHERE d.Name = r.Name;
            IF v_assetid IS NULL THEN
                INSERT INTO dbo.DirectoryObject (Type, Name, ShortName, Alias, ImageId)
                VALUES (2, r.Name, dbo.fn_UniqueShortName(regexp_replace(coalesce(r.Alias, r.Name), '[^[:alnum:]_-]', '', 'g')),
                        coalesce(r.Alias, r.Name), 2)  -- Asset
                RETURNING Id INTO v_assetid;
            ELSIF v_type <> 2 THEN
                RAISE EXCEPTION 'The name % is already used by another directory object.', r.Name;
            END IF;
            INSERT INTO dbo.ApplicationAsset (AppId, AssetId, AppAssetId, AssetName) VALUES (v_app, v_assetid, r.AppAssetId, r.Name);
        ELSE
            UPDATE dbo.ApplicationAsset aa SET AppAssetId = r.AppAssetId WHERE aa.AppId = v_app AND aa.AssetId = v_assetid;
        END IF;
        IF r.Alias IS NOT NULL THEN
            UPDATE dbo.DirectoryObject d SET Alias = r.Alias WHERE d.Id = v_assetid;
        END IF;
    END LOOP;
    DELETE FROM dbo.ApplicationAsset aa
    WHERE aa.AppId = v_app
      AND aa.AssetName NOT IN (SELECT trim(x.Name) FROM XMLTABLE('//Asset' PASSING v_doc COLUMNS Name text PATH '@Name') x
                               WHERE x.Name IS NOT NULL);
    DELETE FROM dbo.AssetPermission p WHERE p.AppId = v_app;
    INSERT INTO dbo.AssetPermission (AppId, AssetId, Sid, Rights)
    SELECT aa.AppId, aa.AssetId, x.Sid, bit_or(coalesce(x.Rights, 0))
    FROM XMLTABLE('//Asset/Permission' PASSING v_doc COLUMNS Name text PATH '../@Name', Sid text PATH '@Sid',
                  Rights integer PATH '@Rights') x
    JOIN dbo.ApplicationAsset aa ON aa.AppId = v_app AND aa.AssetName = trim(x.Name)
    WHERE nullif(trim(x.Sid), '') IS NOT NULL
    GROUP BY aa.AppId, aa.AssetId, x.Sid;
END;
$$ LANGUAGE plpgsql;

-- Assets of @AppId with the rights of @UserId (Permission flags: -1 = all for an administrator of the
-- application, else the flags of the user's SIDs); with @AppId NULL the assets of no application (AppId 0, rights 0).
CREATE FUNCTION dbo.p_GetApplicationAssets(userid integer DEFAULT NULL, appid integer DEFAULT NULL) RETURNS TABLE (
    AssetAppId integer, PulseId integer, AssetName text, AppAssetId integer, Rights integer) AS $$
    SELECT aa.AppId, aa.AssetId, aa.AssetName, aa.AppAssetId,
           CASE WHEN au.IsAdmin THEN -1
                ELSE coalesce((SELECT bit_or(p.Rights) FROM dbo.AssetPermission p
                               JOIN dbo.ApplicationUserSid s ON s.AppId = p.AppId AND lower(s.Sid) = lower(p.Sid)
                               WHERE p.AppId = aa.AppId AND p.AssetId = aa.AssetId AND s.UserId = p_GetApplicationAssets.userid), 0) END
    FROM dbo.ApplicationAsset aa
    LEFT JOIN dbo.ApplicationUser au ON au.AppId = aa.AppId AND au.UserId = p_GetApplicationAssets.userid
    WHERE aa.AppId = p_GetApplicationAssets.appid
    UNION ALL
    SELECT 0, d.Id, d.Name, NULL::integer, 0
    FROM dbo.DirectoryObject d
    WHERE p_GetApplicationAssets.appid IS NULL AND d.Type = 2
      AND NOT EXISTS (SELECT 1 FROM dbo.ApplicationAsset aa WHERE aa.AssetId = d.Id)
    ORDER BY 3, 2;
$$ LANGUAGE sql STABLE;

-- The assets of an application (or only @AssetId) as directory objects.
CREATE FUNCTION dbo.p_GetApplicationAsset(appid integer DEFAULT NULL, assetid integer DEFAULT NULL) RETURNS TABLE (
    Id integer, Name text, ShortName text, Alias text, IsDisabled boolean, IsDeleted boolean, OwnerId integer,
    ImageId integer) AS $$
    SELECT d.Id, d.Name, d.ShortName, d.Alias, d.IsDisabled, d.IsDeleted, d.OwnerId, d.ImageId
    FROM dbo.ApplicationAsset aa
    JOIN dbo.DirectoryObject d ON d.Id = aa.AssetId
    WHERE aa.AppId = p_GetApplicationAsset.appid
      AND (p_GetApplicationAsset.assetid IS NULL OR d.Id = p_GetApplicationAsset.assetid)
    ORDER BY lower(aa.AssetName), d.Id;
$$ LANGUAGE sql STABLE;

-- Adds a user (Name = e-mail, Alias = first and last name, a taken short name gets a number appended) and
-- sends YouAcceptedInvitation to everyone who invited that e-mail.
CREATE FUNCTION dbo.p_AddUser(email text DEFAULT NULL, shortname text DEFAULT NULL, firstname text DEFAULT NULL,
    lastname text DEFAULT NULL, title text DEFAULT NULL, workphone text DEFAULT NULL, mobilephone text DEFAULT NULL,
    INOUT id integer DEFAULT NULL) AS $$
#variable_conflict use_column
DECLARE
    v_email text := nullif(trim(p_AddUser.email), '');
    v_first text := nullif(trim(p_AddUser.firstname), '');
    v_last text := nullif(trim(p_AddUser.lastname), '');
BEGIN
    IF v_email IS NULL OR v_first IS NULL OR v_last IS NULL THEN
        RAISE EXCEPTION 'User email address, first name and last name must be provided.';
    END IF;
    IF EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE lower(d.Name) = lower(v_email)) THEN
        RAISE EXCEPTION 'A user with a matching email address (%) already exists', v_email;
    END IF;
    INSERT INTO dbo.DirectoryObject (Type, Name, ShortName, Alias, ImageId)
    VALUES (3, v_email, dbo.fn_UniqueShortName(coalesce(nullif(trim(p_AddUser.shortname), ''), v_first || '.' || v_last)),
            v_first || ' ' || v_last, 3)  -- User
    RETURNING Id INTO id;
    INSERT INTO dbo.Users (Id, FirstName, LastName, Title, WorkPhone, MobilePhone)
    VALUES (id, v_first, v_last, p_AddUser.title, p_AddUser.workphone, p_AddUser.mobilephone);
    WITH accepted AS (
        UPDATE dbo.Invitation i SET AcceptedUTC = now() AT TIME ZONE 'utc', AcceptedUserId = p_AddUser.id
        WHERE lower(i.Email) = lower(v_email) AND i.AcceptedUTC IS NULL
        RETURNING i.UserId)
    INSERT INTO dbo.Notification (Activity, SourceId, TargetId, RecipientId)
    SELECT DISTINCT 1, p_AddUser.id, p_AddUser.id, accepted.UserId FROM accepted;  -- YouAcceptedInvitation
END;
$$ LANGUAGE plpgsql;

-- Records that user @UserId is @AppUser in application @AppId (a missing @AppUser means the user's e-mail).
CREATE FUNCTION dbo.p_MapUser(appid integer, appuser text DEFAULT NULL, userid integer DEFAULT NULL) RETURNS void AS $$
#variable_conflict use_column
DECLARE
    v_appuser text := coalesce(nullif(trim(p_MapUser.appuser), ''),
                               (SELECT d.Name FROM dbo.DirectoryObject d WHERE d.Id = p_MapUser.userid AND d.Type = 3));
BEGIN
    IF v_appuser IS NULL THEN
        RAISE EXCEPTION 'User % not found.', p_MapUser.userid;
    END IF;
    INSERT INTO dbo.ApplicationUser (AppId, UserId, AppUser) VALUES (p_MapUser.appid, p_MapUser.userid, v_appuser)
    ON CONFLICT (AppId, UserId) DO UPDATE SET AppUser = excluded.AppUser, UpdatedUTC = now() AT TIME ZONE 'utc';
END;
$$ LANGUAGE plpgsql;

-- Updates a user (a NULL or blank short name keeps the old one; Alias follows first and last name) and sends
-- ChangeFollowedUser (Data = @ChangeDesc) to the user's followers when something changed.
CREATE FUNCTION dbo.p_UpdateUser(id integer, shortname text DEFAULT NULL, email text DEFAULT NULL,
    firstname text DEFAULT NULL, lastname text DEFAULT NULL, title text DEFAULT NULL, workphone text DEFAULT NULL,
    mobilephone text DEFAULT NULL, changedesc text DEFAULT NULL) RETURNS void AS $$
#variable_conflict use_column
DECLARE
    v_id integer := p_UpdateUser.id;
    v_email text := nullif(trim(p_UpdateUser.email), '');
    v_desc text := nullif(p_UpdateUser.changedesc, '');
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.Users u WHERE u.Id = v_id) THEN
        RAISE EXCEPTION 'User % not found.', v_id;
    END IF;
    IF EXISTS (SELECT 1 FROM dbo.DirectoryObject d WHERE lower(d.Name) = lower(v_email) AND d.Id <> v_id) THEN
        RAISE EXCEPTION 'A user with a matching email address (%) already exists', v_email;
    END IF;
    UPDATE dbo.Users u
    SET FirstName = coalesce(nullif(trim(p_UpdateUser.firstname), ''), u.FirstName),
        LastName = coalesce(nullif(trim(p_UpdateUser.lastname), ''), u.LastName),
        Title = p_UpdateUser.title, WorkPhone = p_UpdateUser.workphone, MobilePhone = p_UpdateUser.mobilephone
    WHERE u.Id = v_id;
    UPDATE dbo.DirectoryObject d
    SET Name = coalesce(v_email, d.Name),
        ShortName = coalesce(nullif(trim(p_UpdateUser.shortname), ''), d.ShortName),
        Alias = (SELECT u.FirstName || ' ' || u.LastName FROM dbo.Users u WHERE u.Id = v_id),
        ChangeDesc = coalesce(v_desc, d.ChangeDesc),
        ChangedUTC = CASE WHEN v_desc IS NULL THEN d.ChangedUTC ELSE now() AT TIME ZONE 'utc' END
    WHERE d.Id = v_id;
    IF v_desc IS NOT NULL THEN
        INSERT INTO dbo.Notification (Activity, SourceId, TargetId, RecipientId, Data)
        SELECT 18, v_id, v_id, f.UserId, v_desc  -- ChangeFollowedUser
        FROM dbo.Follower f WHERE f.ObjectId = v_id AND f.UserId <> v_id;
    END IF;
END;
$$ LANGUAGE plpgsql;

-- One user by @Email (case-insensitive; wins), by application user name (@Id = application id, @Email = its user
-- name) or by @Id. List mode (@Page or @PageSize sent, or no @Id and an @Email that is NULL or holds '%'): users not
-- deleted whose e-mail is LIKE @Email, by e-mail, page @Page (0-based) of @PageSize rows.
CREATE FUNCTION dbo.p_GetUser(id integer DEFAULT NULL, email text DEFAULT NULL, page integer DEFAULT NULL,
    pagesize integer DEFAULT NULL) RETURNS TABLE (
    UserId integer, UserName text, ShortName text, Alias text, FirstName text, LastName text, IsDisabled boolean,
    IsDeleted boolean, Title text, WorkPhone text, MobilePhone text, ImageId integer) AS $$
#variable_conflict use_column
DECLARE
    v_id integer := p_GetUser.id;
    v_email text := p_GetUser.email;
    v_size integer := p_GetUser.pagesize;
BEGIN
    IF p_GetUser.page IS NOT NULL OR v_size IS NOT NULL OR (v_id IS NULL AND (v_email IS NULL OR strpos(v_email, '%') > 0)) THEN
        RETURN QUERY
            SELECT d.Id, d.Name, d.ShortName, d.Alias, u.FirstName, u.LastName, d.IsDisabled, d.IsDeleted,
                   u.Title, u.WorkPhone, u.MobilePhone, d.ImageId
            FROM dbo.Users u JOIN dbo.DirectoryObject d ON d.Id = u.Id
            WHERE NOT d.IsDeleted AND (v_email IS NULL OR d.Name ILIKE v_email)
            ORDER BY lower(d.Name), d.Id
            OFFSET CASE WHEN v_size > 0 THEN coalesce(p_GetUser.page, 0) * v_size ELSE 0 END
            LIMIT CASE WHEN v_size > 0 THEN v_size END;
    ELSE
        RETURN QUERY
            SELECT d.Id, d.Name, d.ShortName, d.Alias, u.FirstName, u.LastName, d.IsDisabled, d.IsDeleted,
                   u.Title, u.WorkPhone, u.MobilePhone, d.ImageId
            FROM dbo.Users u JOIN dbo.DirectoryObject d ON d.Id = u.Id
            LEFT JOIN dbo.ApplicationUser au ON au.UserId = u.Id AND au.AppId = v_id AND lower(au.AppUser) = lower(v_email)
            WHERE lower(d.Name) = lower(v_email) OR au.UserId IS NOT NULL OR d.Id = v_id
            ORDER BY CASE WHEN lower(d.Name) = lower(v_email) THEN 0 WHEN au.UserId IS NOT NULL THEN 1 ELSE 2 END, d.Id
            LIMIT 1;
    END IF;
END;
$$ LANGUAGE plpgsql STABLE;

CREATE FUNCTION dbo.p_GetMappedUser(appid integer DEFAULT NULL, appuser text DEFAULT NULL) RETURNS TABLE (
    UserId integer, UserName text, ShortName text, Alias text, FirstName text, LastName text, IsDisabled boolean,
    IsDeleted boolean, Title text, WorkPhone text, MobilePhone text, ImageId integer) AS $$
    SELECT d.Id, d.Name, d.ShortName, d.Alias, u.FirstName, u.LastName, d.IsDisabled, d.IsDeleted,
           u.Title, u.WorkPhone, u.MobilePhone, d.ImageId
    FROM dbo.ApplicationUser au
    JOIN dbo.Users u ON u.Id = au.UserId
    JOIN dbo.DirectoryObject d ON d.Id = au.UserId
    WHERE au.AppId = p_GetMappedUser.appid AND lower(au.AppUser) = lower(p_GetMappedUser.appuser)
    ORDER BY d.Id;
$$ LANGUAGE sql STABLE;

-- The mapping of a user (by @UserId, else by e-mail) in an application.
CREATE FUNCTION dbo.p_GetApplicationUser(appid integer DEFAULT NULL, userid integer DEFAULT NULL, email text DEFAULT NULL)
    RETURNS TABLE (MapAppId integer, AppUserName text, MapUserId integer) AS $$
    SELECT au.AppId, au.AppUser, au.UserId
    FROM dbo.ApplicationUser au
    JOIN dbo.DirectoryObject d ON d.Id = au.UserId
    WHERE au.AppId = p_GetApplicationUser.appid
      AND (au.UserId = p_GetApplicationUser.userid OR lower(d.Name) = lower(p_GetApplicationUser.email))
    ORDER BY coalesce(au.UserId = p_GetApplicationUser.userid, false) DESC
    LIMIT 1;
$$ LANGUAGE sql STABLE;

-- Replaces the image of an object (Data = @Image, else @ScaledImage); with neither the object gets its type's
-- built-in image (ImageId = DirectoryObjectType).
CREATE FUNCTION dbo.p_SetImage(objectid integer, type smallint DEFAULT NULL, image bytea DEFAULT NULL,
    scaledimage bytea DEFAULT NULL, INOUT imageid integer DEFAULT NULL) AS $$
#variable_conflict use_column
DECLARE
    v_object integer := p_SetImage.objectid;
    v_data bytea := coalesce(p_SetImage.image, p_SetImage.scaledimage);
    v_objtype smallint;
BEGIN
    v_objtype := (SELECT d.Type FROM dbo.DirectoryObject d WHERE d.Id = v_object);
    IF v_objtype IS NULL THEN
        RAISE EXCEPTION 'Directory object % not found.', v_object;
    END IF;
    DELETE FROM dbo.Image i WHERE i.ObjectId = v_object;
    IF v_data IS NULL THEN
        imageid := v_objtype;
    ELSE
        INSERT INTO dbo.Image (ObjectId, Type, Data, ScaledData)
        VALUES (v_object, coalesce(p_SetImage.type, 4), v_data, p_SetImage.scaledimage)  -- default Png
        RETURNING Id INTO imageid;
    END IF;
    UPDATE dbo.DirectoryObject d SET ImageId = p_SetImage.imageid WHERE d.Id = v_object;
END;
$$ LANGUAGE plpgsql;

-- The image @ImageId, else the current image of @ObjectId (original data); @ObjectType = DirectoryObjectType of
-- the object (of the image's object for @ImageId).
CREATE FUNCTION dbo.p_GetImage(imageid integer DEFAULT NULL, objectid integer DEFAULT NULL,
    INOUT objecttype smallint DEFAULT NULL, OUT rs1 refcursor) AS $$
#variable_conflict use_column
DECLARE
    v_image integer := p_GetImage.imageid;
BEGIN
    IF v_image IS NULL THEN
        SELECT d.Type, d.ImageId INTO objecttype, v_image FROM dbo.DirectoryObject d WHERE d.Id = p_GetImage.objectid;
    ELSE
        objecttype := (SELECT d.Type FROM dbo.Image i JOIN dbo.DirectoryObject d ON d.Id = i.ObjectId WHERE i.Id = v_image);
    END IF;
    OPEN rs1 FOR SELECT i.Id, i.Type, i.Data FROM dbo.Image i WHERE i.Id = v_image;
END;
$$ LANGUAGE plpgsql;

-- Stores the admin flag and role XML of a signed-in user (adding the mapping, under the user's e-mail, if
-- missing) and shreds the SIDs from it: every Sid attribute and the text of every Sid element, e.g.
-- <Roles><Role Sid="S-1-5-32-544" /></Roles> or <Sids><Sid>S-1-5-32-544</Sid></Sids>. Unparsable XML stores no SIDs.
CREATE FUNCTION dbo.p_UpdateApplicationUserSids(appid integer, userid integer, isadmin boolean DEFAULT false,
    sidxml text DEFAULT NULL) RETURNS void AS $$
#variable_conflict use_column
DECLARE
    v_app integer := p_UpdateApplicationUserSids.appid;
    v_user integer := p_UpdateApplicationUserSids.userid;
    v_xml text := p_UpdateApplicationUserSids.sidxml;
BEGIN
    INSERT INTO dbo.ApplicationUser (AppId, UserId, AppUser, IsAdmin, SidXML)
    VALUES (v_app, v_user, (SELECT d.Name FROM dbo.DirectoryObject d WHERE d.Id = v_user),
            coalesce(p_UpdateApplicationUserSids.isadmin, false), v_xml)
    ON CONFLICT (AppId, UserId) DO UPDATE
    SET IsAdmin = excluded.IsAdmin, SidXML = excluded.SidXML, UpdatedUTC = now() AT TIME ZONE 'utc';
    DELETE FROM dbo.ApplicationUserSid s WHERE s.AppId = v_app AND s.UserId = v_user;
    IF nullif(trim(v_xml), '') IS NOT NULL THEN
        BEGIN
            INSERT INTO dbo.ApplicationUserSid (AppId, UserId, Sid)
            SELECT DISTINCT v_app, v_user, trim(x.Sid)
            FROM XMLTABLE('//@Sid | //@sid | //Sid | //sid'
                          PASSING CAST(regexp_replace(v_xml, '^\s*<\?xml[^>]*\?>', '') AS xml) COLUMNS Sid text PATH '.') x
            WHERE nullif(trim(x.Sid), '') IS NOT NULL;
        EXCEPTION WHEN invalid_xml_content OR invalid_xml_document OR data_exception THEN
            NULL;
        END;
    END IF;
END;
$$ LANGUAGE plpgsql;
