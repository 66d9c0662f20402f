/*
 * Exercises the newsfeed service's application, asset, user, directory and image calls through the
 * IPulseRemotingService that Service.Newsfeed returns. Small helpers register an application, map
 * a user to it or sync one asset from an XML document, and each test then reads back what it
 * stored through a different lookup and compares fields. Expected and actual values are often
 * packed into two object arrays so one Assert.Equal checks several fields at once. Names built
 * with Service.Unique keep each test's rows apart, and the filtered and paged queries match a
 * per-test prefix through a trailing % wildcard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;

using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Interface;
using Melretro.Newsfeed.Shared.Security;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    /// <summary>
    /// Applications, assets, users, the directory and images through the newsfeed endpoint, on data each test
    /// creates under names of its own.
    /// </summary>
    public class ApplicationsUsersTests
    {
        /// <summary>
        /// Short byte arrays used as image data; the tests only compare them with the type and
        /// bytes the service gives back.
        /// </summary>
        static readonly byte[] Gif = Encoding.ASCII.GetBytes("GIF89a-image");
        static readonly byte[] Jpeg = { 0xff, 0xd8, 1, 2, 3 };

        static IPulseRemotingService Newsfeed
        {
            get { return Service.Newsfeed; }
        }

        /// <summary>
        /// The endpoint path repeats the application name, which the registration test checks
        /// through EndPoint.AbsoluteUri; every call here passes null as the second argument of
        /// RegisterApplication.
        /// </summary>
        static Application Register(string name, string alias)
        {
            return Newsfeed.RegisterApplication(new Application
            {
                Name = name,
                Alias = alias,
                EndPoint = new Uri("tcp://127.0.0.1:5199/" + name),
                ApplicationType = "TestApp"
            }, null);
        }

        /// <summary>
        /// The e-mail address becomes the user's Name, and appUser is the account name under which
        /// the application knows the user, which GetUsers(appId, account) later finds it by.
        /// </summary>
        static User AddUser(int appId, string email, string firstName, string lastName, string appUser)
        {
            return Newsfeed.ApplicationAddUser(appId, new User { Name = email, FirstName = firstName, LastName = lastName }, appUser);
        }

        /// <summary>An application with one user mapped to it.</summary>
        static User AppUser(out Application app)
        {
            // Every name is unique except the first name, so tests built on this helper expect
            // FirstName to be "Ann".
            app = Register(Service.Unique("app"), null);
            return AddUser(app.Id, Service.Unique("u") + "@example.com", "Ann", Service.Unique("L"), Service.Unique("acct"));
        }

        /// <summary>
        /// The document declares one asset whose application-side id is 17, with one permission
        /// entry; Single() needs the application to have no other assets, which holds for the
        /// freshly registered applications passed in.
        /// </summary>
        static Asset SyncAsset(int appId, string name, string alias)
        {
            Newsfeed.ApplicationSyncAssets(appId, "<Assets><Asset Name=\"" + name + "\" Id=\"17\" Alias=\"" + alias +
                "\"><Permission Sid=\"S-1-5-32-544\" Rights=\"3\" /></Asset></Assets>");
            return Newsfeed.GetAssets<Asset>(appId).Single();
        }

        [Fact]
        public void RegisterApplication_ThenGetApplicationByIdNameAndAlias()
        {
            string name = Service.Unique("app");
            Application registered = Register(name, null);
            Assert.True(registered.Id > 0);
            // Applications are expected to get ImageId 1, while the asset test expects 2 and the
            // user tests 3 until a picture of their own is set.
            Assert.Equal(1, registered.ImageId);
            // Registering the name again updates that application.
            Assert.Equal(registered.Id, Register(name, name + " alias").Id);

            Application byId = Newsfeed.GetApplication<Application>(registered.Id);
            Assert.Equal(name, byId.Name);
            Assert.Equal(name + " alias", byId.Alias);
            // Register never sets ShortName, yet it is expected to come back equal to the name.
            Assert.Equal(name, byId.ShortName);
            Assert.Equal("tcp://127.0.0.1:5199/" + name, byId.EndPoint.AbsoluteUri);
            Assert.Equal("TestApp", byId.ApplicationType);
            // The upper-cased name must find the same application, so lookup by name is expected
            // to ignore case; this form reads it as ApplicationEx.
            Assert.Equal(registered.Id, Newsfeed.GetApplication<ApplicationEx>(name.ToUpperInvariant()).Id);
            Assert.Equal(registered.Id, Newsfeed.GetApplicationByAlias<Application>(name + " alias").Id);
            // An unknown name gives null, while a blank name is refused with ArgumentException.
            Assert.Null(Newsfeed.GetApplication<Application>(Service.Unique("none")));
            Assert.Throws<ArgumentException>(() => Newsfeed.GetApplication<Application>(" "));
        }

        [Fact]
        public void GetApplications_FiltersByNameOrAliasAndPages()
        {
            string prefix = Service.Unique("apps");
            // Registered in the order c, a, b, so ids[0] is c, ids[1] is a and ids[2] is b; the
            // pages below expect rows ordered by name, not by id.
            int[] ids = new[] { "c", "a", "b" }.Select(s => Register(prefix + s, prefix + " alias " + s).Id).ToArray();
            bool more;
            // The third and fourth arguments act as page index and page size: page 0 of size 2
            // holds a and b with more true, and page 1 holds only c, where an offset of 1 would
            // have given b and c.
            List<Application> page = Newsfeed.GetApplications<Application>(prefix + "%", null, 0, 2, out more);
            Assert.Equal(new[] { ids[1], ids[2] }, page.Select(a => a.Id));
            Assert.True(more);
            page = Newsfeed.GetApplications<Application>(prefix + "%", null, 1, 2, out more);
            Assert.Equal(new[] { ids[0] }, page.Select(a => a.Id));
            Assert.False(more);
            // A null name filter with an exact alias and a null page size returns just the
            // matching application, with more false.
            page = Newsfeed.GetApplications<Application>(null, prefix + " alias b", 0, null, out more);
            Assert.Equal(prefix + "b", page.Single().Name);
            Assert.False(more);
        }

        [Fact]
        public void UpdateObject_ChangesNamesAndOwnerThenTheImage()
        {
            Application app;
            User owner = AppUser(out app);
            Application changed = Newsfeed.GetApplication<Application>(app.Id);
            changed.Alias = "Renamed " + app.Name;
            changed.ShortName = Service.Unique("short");
            changed.OwnerId = owner.Id;
            // Only Alias, ShortName and OwnerId were changed on the copy read back, so the stored
            // Name is expected to stay the registered one and the image to stay 1.
            Newsfeed.UpdateObject(owner.Id, changed);
            IDirectoryObject stored = Newsfeed.GetDirectoryObject(app.Id, false);
            Assert.Equal(new object[] { app.Name, "Renamed " + app.Name, changed.ShortName, owner.Id, 1 },
                new object[] { stored.Name, stored.Alias, stored.ShortName, stored.OwnerId, stored.ImageId });

            changed.OwnerId = null;
            // The overload with an image clears the owner and stores the GIF in the same call; the
            // trailing argument is null here.
            Newsfeed.UpdateObject(owner.Id, changed, ImageType.Gif, Gif, null);
            stored = Newsfeed.GetDirectoryObject(app.Id, false);
            Assert.Null(stored.OwnerId);
            bool defaultImage = false;
            // The image found by object id must be the one the object's ImageId now points to,
            // carrying the GIF type and bytes.
            ImageData image = Newsfeed.GetImage(app.Id, ref defaultImage);
            Assert.Equal(stored.ImageId, image.ImageId);
            Assert.Equal(ImageType.Gif, image.ImageType);
            Assert.Equal(Gif, image.Data);
        }

        [Fact]
        public void ApplicationSyncAssets_ThenGetAssetsAndGetApplicationAssets()
        {
            Application app;
            User user = AppUser(out app);
            string name = Service.Unique("asset");
            Asset asset = SyncAsset(app.Id, name, "Asset " + name);
            Assert.Equal(new object[] { name, "Asset " + name, 2 }, new object[] { asset.Name, asset.Alias, asset.ImageId });

            // The mapping gives the service's id as PulseId and the document's 17 as AppAssetId;
            // the user is expected to hold no rights (Permission.None) although the document lists
            // a permission entry.
            ApplicationAsset mapped = Newsfeed.GetApplicationAssets(user.Id, app.Id).Single();
            Assert.Equal(new object[] { app.Id, asset.Id, name, 17, Permission.None },
                new object[] { mapped.AppId, mapped.PulseId, mapped.AssetName, mapped.AppAssetId, mapped.Rights });

            // Assets missing from the document lose their mapping and count as assets of no application.
            Newsfeed.ApplicationSyncAssets(app.Id, "<Assets />");
            // Syncing an empty document leaves the application with no assets.
            Assert.Empty(Newsfeed.GetAssets<Asset>(app.Id));
            // A null application id still returns the orphaned asset, whose AppId then reads 0.
            Assert.Equal(0, Newsfeed.GetApplicationAssets(user.Id, null).Single(a => a.PulseId == asset.Id).AppId);
        }

        [Fact]
        public void AddUser_AndApplicationAddUser_CreateAndMapUsers()
        {
            // The address is reused upper-cased at the end, where a second user with it is
            // expected to be refused even though the case differs.
            string email = Service.Unique("new") + "@example.com";
            string last = Service.Unique("Add");
            ApplicationUser appUser;
            IPrincipal principal;
            // signup@example.com (stubs/AuthProvider/accounts.txt) is this test's own account; each run maps a new user to it.
            byte[] password = ClientEncryption.Encrypt(Newsfeed.GetServicePublicKey(), Encoding.Default.GetBytes("signup-pass"));
            User added = Newsfeed.AddUser(new User { Name = email, FirstName = "Ada", LastName = last }, "signup@example.com", password,
                out appUser, out principal);
            // The mapping AddUser creates belongs to the application named "Authentication
            // Provider", looked up here by name.
            int providerId = Newsfeed.GetApplication<Application>("Authentication Provider").Id;
            Assert.True(added.Id > 0);
            Assert.Equal(new object[] { providerId, added.Id, "signup@example.com" }, new object[] { appUser.AppId, appUser.UserId, appUser.UserName });
            // The principal returned is expected to be a PulsePrincipal for the new user.
            Assert.Equal(added.Id, Assert.IsType<PulsePrincipal>(principal).UserId);
            Assert.Equal("Ada " + last, Newsfeed.GetUser<User>(added.Id).Alias);

            Application app = Register(Service.Unique("app"), null);
            string account = Service.Unique("DOMAIN\\acct");
            User mapped = Newsfeed.ApplicationAddUser(app.Id, new User { Name = Service.Unique("map") + "@example.com", FirstName = "Mary Ann",
                LastName = "O'Neil", Title = "Chief" }, account);
            // Alias joins first and last name with a space, and a mapped user is expected to start
            // with image 3.
            Assert.Equal(new object[] { "Mary Ann O'Neil", "Chief", 3 }, new object[] { mapped.Alias, mapped.Title, mapped.ImageId });
            // The expected ShortName drops the space and the apostrophe and joins first and last
            // name with a dot; StartsWith leaves room for anything appended after it.
            Assert.StartsWith("MaryAnn.ONeil", mapped.ShortName);
            Assert.Equal(mapped.Id, Newsfeed.GetUsers<User>(app.Id, account).Single().Id);
            // The mapping is also found by the user's id (read in-process: no remote call passes an id).
            Service.UseDatabase();
            ApplicationUser byId = Melretro.Newsfeed.Service.Business.ProcessReadOnly.GetApplicationUser<ApplicationUser>(app.Id, mapped.Id, null);
            Assert.Equal(new object[] { app.Id, mapped.Id, account }, new object[] { byId.AppId, byId.UserId, byId.UserName });
            // A second user with the same e-mail address is refused.
            Assert.Throws<ApplicationException>(() => AddUser(app.Id, email.ToUpperInvariant(), "Other", "User", Service.Unique("acct")));
        }

        [Fact]
        public void GetUser_ByEmailAndById()
        {
            Application app;
            User user = AppUser(out app);
            // The upper-cased address must find the same user, so lookup by e-mail is expected to
            // ignore case.
            User byEmail = Newsfeed.GetUser<User>(user.Name.ToUpperInvariant());
            Assert.Equal(new object[] { user.Id, user.Name, user.ShortName, "Ann", user.LastName },
                new object[] { byEmail.Id, byEmail.Name, byEmail.ShortName, byEmail.FirstName, byEmail.LastName });
            Assert.Equal(user.Name, Newsfeed.GetUser<UserEx>(user.Id).Name);
            // An address that matches no user gives null rather than throwing.
            Assert.Null(Newsfeed.GetUser<User>(Service.Unique("none") + "@example.com"));
        }

        [Fact]
        public void GetUsers_ByApplicationUserAndByEmailFilterInPages()
        {
            Application app = Register(Service.Unique("app"), null);
            string prefix = Service.Unique("list");
            // Users 1 to 3 are added in order with accounts prefix+"acct1" to prefix+"acct3", so
            // ids[1] belongs to account 2 and address 2.
            int[] ids = Enumerable.Range(1, 3).Select(i => AddUser(app.Id, prefix + i + "@example.com", "Lee", "Number" + i, prefix + "acct" + i).Id).ToArray();

            // The upper-cased account name must still find user 2, so the account lookup is
            // expected to ignore case.
            Assert.Equal(ids[1], Newsfeed.GetUsers<User>(app.Id, (prefix + "ACCT2").ToUpperInvariant()).Single().Id);
            int returned;
            // Here the out value counts the rows on this page rather than flagging more: page 0 of
            // size 2 over three users gives 2, and page 1 gives 1.
            List<User> page = Newsfeed.GetUsers<User>(prefix + "%", 0, 2, out returned).ToList();
            Assert.Equal(new[] { ids[0], ids[1] }, page.Select(u => u.Id));
            Assert.Equal(2, returned);
            page = Newsfeed.GetUsers<User>(prefix + "%", 1, 2, out returned).ToList();
            Assert.Equal(new[] { ids[2] }, page.Select(u => u.Id));
            Assert.Equal(1, returned);
        }

        [Fact]
        public void UpdateUser_ChangesProfileThenThePicture()
        {
            Application app;
            User user = AppUser(out app);
            user.FirstName = "Grace";
            user.Title = "Admiral";
            user.WorkPhone = "555-0100";
            user.ShortName = Service.Unique("gh");
            // The e-mail Name and the ShortName can change too, and Alias is expected to be
            // rebuilt from the new first name, "Grace " plus the last name.
            user.Name = Service.Unique("moved") + "@example.com";
            Newsfeed.UpdateUser(user);
            User stored = Newsfeed.GetUser<User>(user.Id);
            Assert.Equal(new object[] { user.Name, user.ShortName, "Grace " + user.LastName, "Grace", "Admiral", "555-0100", 3 },
                new object[] { stored.Name, stored.ShortName, stored.Alias, stored.FirstName, stored.Title, stored.WorkPhone, stored.ImageId });

            // The image overload stores the JPEG; the picture read through the user's new ImageId
            // must be the JPEG, and the Title set before must survive.
            Newsfeed.UpdateUser(user, ImageType.Jpeg, Jpeg, Gif);
            stored = Newsfeed.GetUser<User>(user.Id);
            bool defaultImage = false;
            // Passing false asks for the stored image only, with no fallback to a default picture.
            ImageData image = Newsfeed.GetImageId(stored.ImageId, ref defaultImage);
            Assert.Equal(new object[] { ImageType.Jpeg, Jpeg }, new object[] { image.ImageType, image.Data });
            Assert.Equal("Admiral", stored.Title);
        }

        [Fact]
        public void GetDirectoryObject_AndEx_ByIdNameShortNameAndIds()
        {
            Application app;
            User user = AppUser(out app);
            Asset asset = SyncAsset(app.Id, Service.Unique("asset"), "Some asset");

            // GetDirectoryObject returns the concrete type for each kind of object, so the user
            // comes back as User and the application below as Application.
            User byId = Assert.IsType<User>(Newsfeed.GetDirectoryObject(user.Id, false));
            Assert.Equal(new object[] { user.Name, "Ann", user.ShortName }, new object[] { byId.Name, byId.FirstName, byId.ShortName });
            Application byName = Assert.IsType<Application>(Newsfeed.GetDirectoryObject(app.Name, false));
            Assert.Equal(new object[] { app.Id, app.EndPoint, "TestApp" }, new object[] { byName.Id, byName.EndPoint, byName.ApplicationType });
            // The overload with the bool first looks up by short name, and the upper-cased short
            // name is expected to match.
            Assert.Equal(asset.Id, Assert.IsType<Asset>(Newsfeed.GetDirectoryObject(false, asset.ShortName.ToUpperInvariant())).Id);
            // Objects for a list of ids are expected in the order the ids were given, asset before
            // user.
            Assert.Equal(new[] { asset.Id, user.Id }, Newsfeed.GetDirectoryObject(new[] { asset.Id, user.Id }, false).Select(o => o.Id));

            AssetEx assetEx = Assert.IsType<AssetEx>(Newsfeed.GetDirectoryObjectEx(asset.Id, false));
            // AssetEx lists the applications an asset is mapped to, here just the one it was
            // synced to.
            Assert.Equal(new[] { app.Id }, assetEx.Applications);
            Assert.Equal(user.Id, Assert.IsType<UserEx>(Newsfeed.GetDirectoryObjectEx(user.Name, true)).Id);
            string shortName = Newsfeed.GetApplication<Application>(app.Id).ShortName;
            // The short name is read from the stored application, since the object AppUser
            // returned came from registration.
            Assert.Equal(app.Id, Assert.IsType<ApplicationEx>(Newsfeed.GetDirectoryObjectEx(true, shortName)).Id);
            Assert.Equal(new[] { app.Id, asset.Id }, Newsfeed.GetDirectoryObjectEx(new[] { app.Id, asset.Id }, false).Select(o => o.Id));

            // An id with no object gives null.
            Assert.Null(Newsfeed.GetDirectoryObject(int.MaxValue, false));
        }

        [Fact]
        public void GetDirectory_AllFourFormsFilterAndPage()
        {
            Application app = Register(Service.Unique("app"), null);
            string prefix = Service.Unique("dir");
            User amy = AddUser(app.Id, prefix + "a@example.com", "Amy", "Dir", prefix + "a");
            User bob = AddUser(app.Id, prefix + "b@example.com", "Bob", "Dir", prefix + "b");
            bool more;
            int pages;

            // Amy sorts ahead of Bob by first name and by address alike, so page 0 of size 1 holds
            // amy, with more true because bob remains.
            List<IDirectoryObject> list = Newsfeed.GetDirectory<DefaultDirectoryObjectFactory>(null, DirectoryType.User, prefix, 0, 1, out more);
            Assert.Equal(amy.Id, list.Single().Id);
            Assert.True(more);
            // The Ex factory yields UserEx objects, and this form adds a page count: 2 for two
            // users at one per page, with more false on the last page.
            list = Newsfeed.GetDirectory<DefaultDirectoryObjectFactoryEx>(null, DirectoryType.User, prefix, 1, 1, out more, out pages);
            Assert.Equal(bob.Id, Assert.IsType<UserEx>(list.Single()).Id);
            Assert.Equal(new object[] { false, 2 }, new object[] { more, pages });
            // With amy's id, NotFollowed and no paging, only bob is listed, while the NotFavorited
            // form below lists both.
            list = Newsfeed.GetDirectory<DefaultDirectoryObjectFactory>(amy.Id, DirectoryType.User, FollowFilter.NotFollowed, prefix, null, null, out more, out pages);
            Assert.Equal(new[] { bob.Id }, list.Select(o => o.Id));
            // A null object type with no page size is expected to give all matches on a single
            // page, so pages is 1.
            list = Newsfeed.GetDirectory<DefaultDirectoryObjectFactory>(amy.Id, null, FavoriteFilter.NotFavorited, prefix, null, null, out more, out pages);
            Assert.Equal(new[] { amy.Id, bob.Id }, list.Select(o => o.Id));
            Assert.Equal(1, pages);
        }

        [Fact]
        public void SetImage_BothForms_ThenGetImageGetImageIdAndDefaults()
        {
            Application app;
            User user = AppUser(out app);
            ImageData userDefault = Newsfeed.GetDefaultImage(DirectoryObjectType.User);
            Assert.Equal(ImageType.Png, userDefault.ImageType);
            // The default user picture is expected to begin with the first four bytes of a PNG
            // file.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, userDefault.Data.Take(4));
            Assert.NotNull(Newsfeed.GetDefaultImage(DirectoryObjectType.Application).Data);
            Assert.NotNull(Newsfeed.GetDefaultImage(DirectoryObjectType.Asset).Data);

            // Without an image of its own the object falls back to its type's picture when asked to.
            bool defaultImage = true;
            // defaultImage works both ways: true on entry allows the type's picture when the
            // object has none, and it comes back true when that picture is returned.
            Assert.Equal(userDefault.Data, Newsfeed.GetImage(user.Id, ref defaultImage).Data);
            Assert.True(defaultImage);

            // SetImage returns the new image's id, which GetImageId then reads; defaultImage comes
            // back false because a stored image was found.
            int first = Newsfeed.SetImage(user.Id, new ImageData { ImageType = ImageType.Gif, Data = Gif });
            defaultImage = true;
            ImageData image = Newsfeed.GetImageId(first, ref defaultImage);
            Assert.Equal(new object[] { first, ImageType.Gif, Gif, false }, new object[] { image.ImageId, image.ImageType, image.Data, defaultImage });

            // The second form takes type and bytes as separate arguments and yields a different
            // id, which the user's ImageId must then follow.
            int second = Newsfeed.SetImage(user.Id, ImageType.Jpeg, Jpeg, Gif);
            Assert.NotEqual(first, second);
            defaultImage = false;
            image = Newsfeed.GetImage(user.Id, ref defaultImage);
            Assert.Equal(new object[] { second, ImageType.Jpeg, Jpeg }, new object[] { image.ImageId, image.ImageType, image.Data });
            Assert.Equal(second, Newsfeed.GetUser<User>(user.Id).ImageId);
        }

        [Fact]
        public void SetPulseAdminInfo_ThenGetPulseAdminInfo()
        {
            // The admin info is a single shared setting, so the original is kept and written back
            // in the finally block even when an assertion fails.
            AdminInfo original = Newsfeed.GetPulseAdminInfo<AdminInfo>();
            AdminInfo info = new AdminInfo { Name = Service.Unique("Admin "), Email = "admin@example.com", Phone = "555-0199" };
            try
            {
                Newsfeed.SetPulseAdminInfo(info);
                AdminInfo stored = Newsfeed.GetPulseAdminInfo<AdminInfo>();
                // Mobile was never set, so it is expected to read back null.
                Assert.Equal(new object[] { info.Name, info.Email, info.Phone, null }, new object[] { stored.Name, stored.Email, stored.Phone, stored.Mobile });
            }
            finally
            {
                Newsfeed.SetPulseAdminInfo(original);
            }
        }
    }
}
