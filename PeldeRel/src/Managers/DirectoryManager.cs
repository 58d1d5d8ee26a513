/*
 * Keeps the local SQLite copy of the selected directory in step with the server, and starts the
 * background image download that follows each sync. A single instance is created by Initialize,
 * which also connects network changes to SyncDirectory. SyncDirectory compares the server's sync
 * status with the directory's stored timestamp, fetches the changes since then and passes them to
 * ProcessDirectoryChangesToDatabase, which applies them table by table and then stores the
 * per-directory settings. SyncDirectory and ResetDatabaseAsync share the IsRunning flag under
 * LockObject, so only one of them does work at a time; DeleteDirectoryFromDatabase and
 * CancelSyncImages do not check it.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using PeldeRel.Data;
using PeldeRel.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Directory = PeldeRel.Models.Directory;
using SQLite;
using PeldeRel.Messaging;
using System.Threading;

namespace PeldeRel.Managers
{
    /// <summary>
    /// Singleton: the constructor is private, and the only instance is the one Initialize stores,
    /// which callers reach through Instance.
    /// </summary>
    class DirectoryManager
    {
        /// <summary>
        /// Shared by every caller; guards IsRunning and _cancellationTokenSource, and the token
        /// source is also cleared from the image-sync continuation on the thread pool.
        /// </summary>
        static readonly object LockObject = new object();

        static DirectoryManager _instance;
        readonly SQLiteConnection _dbConn;
        /// <summary>
        /// Holds the continuation returned by ContinueWith rather than the image sync itself, so
        /// awaiting it also waits for the token source cleanup. After completion it keeps pointing
        /// at the finished task.
        /// </summary>
        Task _syncImagesTask = null;
        /// <summary>
        /// Non-null only while an image sync started by SyncDirectory is in flight; the
        /// continuation resets it to null, and SyncDirectory treats null as permission to start a
        /// new image sync.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource;

        public static DirectoryManager Instance
        {
            // Throws instead of creating an instance on first use, because the instance needs the
            // SQLite connection that only Initialize receives.
            get
            {
                if (_instance == null)
                    throw new Exception("DirectoryManager Instance is null. Was Directory.Initialize() called?");
                return _instance;
            }
        }

        /// <summary>
        /// Must run before Instance is used. Each call replaces the instance and subscribes one
        /// more ConnectivityChanged handler. After two calls, one network change therefore starts
        /// two SyncDirectory calls, and the IsRunning guard makes the second return false while the
        /// first is still running.
        /// </summary>
        public static void Initialize(SQLiteConnection conn)
        {
            if (conn == null)
                throw new ArgumentNullException(nameof(conn));

            _instance = new DirectoryManager(conn);

            // Nothing awaits this async handler, so any exception from the sync is caught and
            // logged here instead of escaping the event.
            Connectivity.ConnectivityChanged += async (sender, e) =>
            {
                try
                {
                    var internetAccess = e.NetworkAccess;
                    // Acts only when the new access level is full internet access; losing the
                    // connection, or gaining only local or constrained access, does nothing.
                    // Utility.IsConnectedAndAllowed adds a further condition whose rules are kept
                    // outside this class.
                    if (internetAccess == NetworkAccess.Internet)
                    {
                        if (Utility.IsConnectedAndAllowed())
                        {
                            // Reads Instance at the time of the event rather than capturing a
                            // local, so it uses whichever instance the latest Initialize call
                            // stored.
                            await Instance.SyncDirectory();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogException(ex);
                }
            };
        }

        DirectoryManager(SQLiteConnection conn)
        {

            _dbConn = conn;
        }

        /// <summary>
        /// Clears every directory's sync timestamps, rebuilds the synced tables and compacts the
        /// file. If a sync or another reset holds IsRunning, it returns without doing anything, and
        /// the caller cannot tell from the result whether the reset happened.
        /// </summary>
        public async Task ResetDatabaseAsync()
        {
            if (_instance == null)
                throw new Exception("DirectoryManager Instance is null. Use Directory.Instance.SyncDirectory().");

            // Testing and setting the flag inside one lock makes the test and the claim a single
            // step, so two callers cannot both see false and both go ahead.
            lock (LockObject)
            {
                if (IsRunning) return;
                IsRunning = true;
            }

            try
            {
                List<Directory> directories = DirectoryDataProvider.Instance.List();
                foreach (Directory directory in directories)
                {
                    // Setting both timestamps to DateTime.MinValue makes the next SyncDirectory
                    // treat the directory as never synced. MinValue is replaced by the epoch
                    // there, so the server is asked for every change, and the tables rebuilt below
                    // are filled again.
                    directory.SyncStatusLastUpdatedUtc = DateTime.MinValue;
                    directory.LastDirectoryRefreshUtc = DateTime.MinValue;
                    await DirectoryDataProvider.Instance.Save(directory);
                }

                ApiSyncDirectoryDataProvider apiSyncDirectoryDataProvider = new ApiSyncDirectoryDataProvider();
                // Runs after the timestamps are saved. If it throws, the timestamps stay reset and
                // the finally block still releases IsRunning.
                apiSyncDirectoryDataProvider.DropAndCreateTables();

                // VACUUM rebuilds the database file to reclaim the space freed by the dropped
                // tables. SQLite refuses it inside an open transaction, so it runs as a statement
                // of its own.
                _dbConn.Execute("VACUUM");

                App peldeRel = (App)Application.Current;
                // The stored database version is written and persisted only after the tables have
                // been rebuilt, so a failure in an earlier step leaves the old value in place.
                peldeRel.UserPropertyDatabaseVersion = App.DatabaseVersion;
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();
            }
            finally
            {
                // Released in finally so that an exception in any step above cannot leave
                // IsRunning stuck at true, which would block every later sync and reset.
                lock (LockObject)
                {
                    IsRunning = false;
                }
            }
        }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Returns false when another sync or reset is running, when no directory is selected, when
        /// the selected directory is not in the database, or when either server call yields null.
        /// Otherwise it returns true, whether or not changes were downloaded. Exceptions from the
        /// server calls or database writes reach the caller after IsRunning is cleared.
        /// </summary>
        internal async Task<bool> SyncDirectory()
        {
            if (_instance == null)
                throw new Exception("DirectoryManager Instance is null. Use Directory.Instance.SyncDirectory().");

            lock (LockObject)
            {
                if (IsRunning) return false;
                IsRunning = true;
            }

            try
            {
                Guid? directoryId = ((App)Application.Current).UserPropertySelectedDirectoryId;
                if (directoryId == null)
                {
                    return false;
                }

                Directory directory = DirectoryDataProvider.Instance.Get(directoryId.Value);
                if (directory == null)
                {
                    return false;
                }

                ApiSyncStatusDataProvider apiSyncStatusDataProvider = new ApiSyncStatusDataProvider();
                SyncStatus syncStatus = await apiSyncStatusDataProvider.GetSyncStatus();
                if (syncStatus == null)
                {
                    return false;
                }

                // MinValue marks a directory that was never synced or was reset; replacing it with
                // the epoch gives both the comparison and the changes request a real lower bound.
                // For example, after ResetDatabaseAsync the request covers every change since the
                // epoch.
                DateTime appSyncStatusLastUpdatedUtc = (directory.SyncStatusLastUpdatedUtc != DateTime.MinValue) ? directory.SyncStatusLastUpdatedUtc : new DateTime(1970, 01, 01);

                // A server time equal to or older than the stored one means nothing has changed
                // since the last applied sync. If LastUpdated equals the stored value, nothing is
                // fetched and only the status message is sent.
                if (syncStatus.LastUpdated <= appSyncStatusLastUpdatedUtc)
                {
                    MobileAnalytics.TrackNavigation("Directory is up to date!");
                    MessagingCenter.Send(new ShowStatusSender() { StatusMessage = "Directory is up to date!" }, "ShowStatus");
                }
                else
                {
                    MobileAnalytics.TrackNavigation("Refreshing directory...");
                    MessagingCenter.Send(new ShowStatusSender() { StatusMessage = "Refreshing directory..." }, "ShowStatus");

                    ApiSyncDirectoryDataProvider apiSyncDirectoryDataProvider = new ApiSyncDirectoryDataProvider();
                    // The lower bound is the stored timestamp, or the epoch, so anything changed
                    // after the last applied sync is included.
                    DirectorySyncChanges directorySyncChanges = await apiSyncDirectoryDataProvider.GetDirectorySyncChanges(appSyncStatusLastUpdatedUtc);
                    if (directorySyncChanges == null)
                    {
                        // Returning here leaves both stored timestamps unchanged, so the next sync
                        // requests the same changes again; the finally block still clears
                        // IsRunning.
                        return false;
                    }

                    await ProcessDirectoryChangesToDatabase(directorySyncChanges);

                    // The timestamp moves forward only after every change has been written. If
                    // ProcessDirectoryChangesToDatabase throws, the timestamp keeps its old value
                    // and the same range is fetched next time, while the per-table transactions
                    // that finished before the failure stay committed.
                    directory.SyncStatusLastUpdatedUtc = syncStatus.LastUpdated;
                    await DirectoryDataProvider.Instance.Save(directory);

                    MobileAnalytics.TrackNavigation("Directory refreshed!");
                    MessagingCenter.Send(new ShowStatusSender() { StatusMessage = "Directory has been refreshed!" }, "ShowStatus");
                    MessagingCenter.Send(new SyncDirectoryEndSender(), "SyncDirectoryEnd");
                }

                // The refresh time is stamped on both branches, including when nothing changed, so
                // it records the last successful check rather than the last download.
                DateTime lastRefresh = DateTime.UtcNow;
                directory.LastDirectoryRefreshUtc = lastRefresh;
                await DirectoryDataProvider.Instance.Save(directory);

                // Starts an image sync only when none is running; a running one is left alone. The
                // image sync outlives this method and the IsRunning flag, so a new directory sync
                // can begin while images are still downloading.
                lock (LockObject)
                {
                    if (_cancellationTokenSource == null)
                    {
                        _cancellationTokenSource = new CancellationTokenSource();
                        var ct = _cancellationTokenSource.Token;
                        // Runs on the thread pool. The same token is passed to Task.Run, so if
                        // cancellation comes before the work starts, the delegate never runs, but
                        // the continuation still fires and clears the token source.
                        _syncImagesTask = Task.Run(async () =>
                        {
                            try
                            {
                                // Uses App.DirectoryId, not the directoryId read above from the
                                // user's selection.
                                await ImageSyncManager.Instance.SyncImages(App.DirectoryId, ct);
                                // The end message is sent only when SyncImages completes without
                                // throwing; an exception skips it and is logged instead. Both are
                                // posted to the main thread.
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    MessagingCenter.Send(new SyncImagesEndSender(), "SyncImagesEnd");
                                });
                            }
                            catch (Exception e)
                            {
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    Utility.LogException(e);
                                });
                            }
                        }, ct).ContinueWith((prevTask) =>
                        {
                            lock (LockObject)
                            {
                                _cancellationTokenSource.Cancel();
                                _cancellationTokenSource.Dispose();
                                _cancellationTokenSource = null;
                            }
                        });
                    }
                }
            }
            finally
            {
                lock (LockObject)
                {
                    IsRunning = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Signals the running image sync to stop, then waits for it and its cleanup continuation
        /// to finish. If no sync was ever started it returns at once; after a finished one it
        /// awaits a completed task. Whether SyncImages actually stops early depends on it checking
        /// the token.
        /// </summary>
        internal async Task CancelSyncImages()
        {
            lock (LockObject)
            {
                // The null check happens under the lock because the continuation may be disposing
                // and clearing the source at the same moment.
                _cancellationTokenSource?.Cancel();
            }
            if (_syncImagesTask != null)
            {
                await _syncImagesTask;
            }
        }

        /// <summary>
        /// Applies one batch of server changes, each entity kind in its own transaction, so a
        /// failure rolls back only the kind being processed and leaves earlier kinds committed. The
        /// order matters: families clear their email and phone rows before the email and phone
        /// steps insert them again, and deleted groups clear their memberships before the
        /// membership steps run. Directory settings are stored only after all tables have been
        /// written.
        /// </summary>
        private async Task ProcessDirectoryChangesToDatabase(DirectorySyncChanges directorySyncChanges)
        {
            // covers
            _dbConn.RunInTransaction(() =>
            {
                // Covers are only saved here, never deleted; each one is tagged with the batch's
                // directory before it is saved.
                foreach (Cover cover in directorySyncChanges.Covers)
                {
                    cover.DirectoryId = directorySyncChanges.DirectoryId;
                    CoverDataProvider.Instance.Save(cover);
                }
            });

            // staff members
            _dbConn.RunInTransaction(() =>
            {
                foreach (StaffMember staffMember in directorySyncChanges.StaffMembers)
                {
                    // Deleted staff members are removed by id; any other status is tagged with the
                    // directory and saved.
                    if (staffMember.StatusType == StaffMemberStatusTypes.Deleted)
                    {
                        StaffMemberDataProvider.Instance.Delete(staffMember.StaffMemberId);
                    }
                    else
                    {
                        staffMember.DirectoryId = directorySyncChanges.DirectoryId;
                        StaffMemberDataProvider.Instance.Save(staffMember);
                    }
                }
            });

            // familes
            _dbConn.RunInTransaction(() =>
            {
                foreach (Family family in directorySyncChanges.Families)
                {
                    // Emails and phones are removed for every family in the batch, whatever its
                    // status, because the later email and phone steps rebuild them from scratch. A
                    // family that is in the batch but has no emails in it ends up with none.
                    _dbConn.Execute("DELETE FROM FamilyEmail WHERE FamilyId = ?", family.FamilyId);
                    _dbConn.Execute("DELETE FROM FamilyPhone WHERE FamilyId = ?", family.FamilyId);

                    // Deleted and Inactive families take the same path: the family row and all its
                    // persons are removed, so inactive families disappear from the local copy.
                    if (family.StatusType == FamilyStatusTypes.Deleted)
                    {
                        PersonDataProvider.Instance.DeleteByFamily(family.FamilyId);
                        FamilyDataProvider.Instance.Delete(family.FamilyId);
                    }
                    else if (family.StatusType == FamilyStatusTypes.Inactive)
                    {
                        PersonDataProvider.Instance.DeleteByFamily(family.FamilyId);
                        FamilyDataProvider.Instance.Delete(family.FamilyId);
                    }
                    else
                    {
                        family.DirectoryId = directorySyncChanges.DirectoryId;
                        FamilyDataProvider.Instance.Save(family);
                    }
                }
            });

            // persons (family members)
            _dbConn.RunInTransaction(() =>
            {
                foreach (Person person in directorySyncChanges.Persons)
                {
                    // delete person
                    if (person.StatusType == PersonStatusTypes.Deleted)
                    {
                        // Deleted persons are removed by primary key alone, without checking the
                        // directory.
                        _dbConn.Delete<Person>(person.PersonId);
                        continue;
                    }

                    person.DirectoryId = directorySyncChanges.DirectoryId;
                    // The explicit lookup chooses between Insert and Update, because sqlite-net's
                    // Update changes nothing when the row is absent.
                    var existingPerson = _dbConn.Query<Person>("SELECT * FROM Person WHERE DirectoryId = ? AND PersonId = ?", person.DirectoryId, person.PersonId).SingleOrDefault();

                    // insert person
                    if (existingPerson == null)
                    {
                        _dbConn.Insert(person, typeof(Person));
                        continue;
                    }

                    // update person
                    _dbConn.Update(person, typeof(Person));
                }
            });

            // family emails
            _dbConn.RunInTransaction(() =>
            {
                // Groups the batch's emails by family so that each family's set is inserted in one
                // call. Every row gets a new FamilyEmailId, so the server's ids are not kept. For
                // example, three emails for one family and one for another give two groups and two
                // InsertAll calls.
                var familiesFamilyEmails = from fp in directorySyncChanges.FamilyEmails group fp by fp.FamilyId into g select new { FamilyId = g.Key, FamilyEmails = g.ToList() };
                foreach (var familyFamilyEmail in familiesFamilyEmails)
                {
                    // insert family emails
                    var familyEmailsToInsert = new List<FamilyEmail>();
                    foreach (FamilyEmail familyEmailToInsert in familyFamilyEmail.FamilyEmails)
                    {
                        familyEmailsToInsert.Add(new FamilyEmail
                        {
                            DirectoryId = directorySyncChanges.DirectoryId,
                            FamilyEmailId = Guid.NewGuid(),
                            FamilyId = familyFamilyEmail.FamilyId,
                            Label = familyEmailToInsert.Label,
                            Email = familyEmailToInsert.Email
                        });
                    }
                    // runInTransaction nests inside the surrounding transaction, so the outer
                    // transaction still decides whether these rows are kept.
                    _dbConn.InsertAll(familyEmailsToInsert, typeof(FamilyEmail), runInTransaction: true);
                }
            });

            // family phone numbers
            _dbConn.RunInTransaction(() =>
            {
                // Works like the email step: phones are grouped by family and inserted with new
                // FamilyPhoneId values after the families step has cleared the old ones.
                var familiesFamilyPhones = from fp in directorySyncChanges.FamilyPhones group fp by fp.FamilyId into g select new { FamilyId = g.Key, FamilyPhones = g.ToList() };
                foreach (var familyFamilyPhone in familiesFamilyPhones)
                {
                    // insert family phones
                    var familyPhonesToInsert = new List<FamilyPhone>();
                    foreach (FamilyPhone familyPhoneToInsert in familyFamilyPhone.FamilyPhones)
                    {
                        familyPhonesToInsert.Add(new FamilyPhone
                        {
                            DirectoryId = directorySyncChanges.DirectoryId,
                            FamilyPhoneId = Guid.NewGuid(),
                            FamilyId = familyFamilyPhone.FamilyId,
                            Label = familyPhoneToInsert.Label,
                            Phone = familyPhoneToInsert.Phone
                        });
                    }
                    _dbConn.InsertAll(familyPhonesToInsert, typeof(FamilyPhone), runInTransaction: true);
                }
            });

            // groups
            _dbConn.RunInTransaction(() =>
            {
                foreach (var group in directorySyncChanges.Groups)
                {
                    // A deleted group also loses all its GroupFamily and GroupPerson rows, in the
                    // same transaction as the group itself.
                    if (group.StatusType == GroupStatusTypes.Deleted)
                    {
                        GroupDataProvider.Instance.Delete(group.GroupId);
                        _dbConn.Execute("DELETE FROM GroupFamily WHERE GroupId = ?", group.GroupId);
                        _dbConn.Execute("DELETE FROM GroupPerson WHERE GroupId = ?", group.GroupId);
                    }
                    else
                    {
                        group.DirectoryId = directorySyncChanges.DirectoryId;
                        GroupDataProvider.Instance.Save(group);
                    }
                }
            });

            // group families
            _dbConn.RunInTransaction(() =>
            {
                foreach (GroupFamily groupFamily in directorySyncChanges.GroupFamilies)
                {
                    // Memberships are matched on the GroupId and FamilyId pair rather than on an
                    // incoming id; SingleOrDefault throws if more than one stored row matches the
                    // pair.
                    var existingGroupFamily = _dbConn.Query<GroupFamily>("SELECT * FROM GroupFamily WHERE GroupId = ? AND FamilyId = ?", groupFamily.GroupId, groupFamily.FamilyId).SingleOrDefault();

                    // A deletion for a membership that is not stored locally is ignored.
                    if (groupFamily.StatusType == GroupStatusTypes.Deleted)
                    {
                        if (existingGroupFamily != null)
                        {
                            _dbConn.Delete<GroupFamily>(existingGroupFamily.GroupFamilyId);
                        }
                    }
                    else
                    {
                        groupFamily.DirectoryId = directorySyncChanges.DirectoryId;
                        if (existingGroupFamily == null)
                        {
                            // New rows get a locally generated id. Updates reuse the stored id, so
                            // Update, which matches on primary key, changes the existing row.
                            groupFamily.GroupFamilyId = Guid.NewGuid();
                            _dbConn.Insert(groupFamily, typeof(GroupFamily));
                        }
                        else
                        {
                            groupFamily.GroupFamilyId = existingGroupFamily.GroupFamilyId;
                            _dbConn.Update(groupFamily, typeof(GroupFamily));
                        }
                    }
                }
            });

            // group persons
            _dbConn.RunInTransaction(() =>
            {
                foreach (GroupPerson groupPerson in directorySyncChanges.GroupPersons)
                {
                    // Uses the same pair-based insert-or-update as group families, keyed on
                    // GroupId and PersonId.
                    var existingGroupPerson = _dbConn.Query<GroupPerson>("SELECT * FROM GroupPerson WHERE GroupId = ? AND PersonId = ?", groupPerson.GroupId, groupPerson.PersonId).SingleOrDefault();

                    if (groupPerson.StatusType == GroupStatusTypes.Deleted)
                    {
                        if (existingGroupPerson != null)
                        {
                            _dbConn.Delete<GroupPerson>(existingGroupPerson.GroupPersonId);
                        }
                    }
                    else
                    {
                        groupPerson.DirectoryId = directorySyncChanges.DirectoryId;
                        if (existingGroupPerson == null)
                        {
                            groupPerson.GroupPersonId = Guid.NewGuid();
                            _dbConn.Insert(groupPerson, typeof(GroupPerson));
                        }
                        else
                        {
                            groupPerson.GroupPersonId = existingGroupPerson.GroupPersonId;
                            _dbConn.Update(groupPerson, typeof(GroupPerson));
                        }
                    }
                }
            });

            // pastor letters
            _dbConn.RunInTransaction(() =>
            {
                // Pastor letters, like covers, are only saved here and never deleted.
                foreach (PastorLetter pastorLetter in directorySyncChanges.PastorLetters)
                {
                    pastorLetter.DirectoryId = directorySyncChanges.DirectoryId;
                    PastorLetterDataProvider.Instance.Save(pastorLetter);
                }
            });

            // activity pages
            _dbConn.RunInTransaction(() =>
            {
                foreach (ActivityPage activityPage in directorySyncChanges.ActivityPages)
                {
                    // Deleted activity pages are removed by id; all others are tagged with the
                    // directory and saved.
                    if (activityPage.StatusType == ActivityPageStatusTypes.Deleted)
                    {
                        ActivityPageDataProvider.Instance.Delete(activityPage.ActivityPageId);
                    }
                    else
                    {
                        activityPage.DirectoryId = directorySyncChanges.DirectoryId;
                        ActivityPageDataProvider.Instance.Save(activityPage);
                    }
                }
            });

            // Settings are stored per directory through the App setters, one awaited call after
            // another, after all table transactions have committed. If DirectorySettings is null,
            // the first call throws and the tables keep the changes already written.
            await ((App)Application.Current).SetDirectoryPropertyShowActivityPages(directorySyncChanges.DirectorySettings.ShowActivityPages, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyShowAnniversaries(directorySyncChanges.DirectorySettings.ShowAnniversaries, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyShowBirthdays(directorySyncChanges.DirectorySettings.ShowBirthdays, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyShowGroups(directorySyncChanges.DirectorySettings.ShowGroups, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyShowPastorLetter(directorySyncChanges.DirectorySettings.ShowPastorLetter, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyShowStaffMembers(directorySyncChanges.DirectorySettings.ShowStaffMembers, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyFamilyLabelSingular(directorySyncChanges.DirectorySettings.FamilyLabelSingular, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyFamilyLabelPlural(directorySyncChanges.DirectorySettings.FamilyLabelPlural, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyStaffLabelSingular(directorySyncChanges.DirectorySettings.StaffLabelSingular, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyStaffLabelPlural(directorySyncChanges.DirectorySettings.StaffLabelPlural, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyGroupLabelSingular(directorySyncChanges.DirectorySettings.GroupLabelSingular, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyGroupLabelPlural(directorySyncChanges.DirectorySettings.GroupLabelPlural, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyActivityLabelSingular(directorySyncChanges.DirectorySettings.ActivityLabelSingular, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyActivityLabelPlural(directorySyncChanges.DirectorySettings.ActivityLabelPlural, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyPastorLabel(directorySyncChanges.DirectorySettings.PastorLabel, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyChurchLabel(directorySyncChanges.DirectorySettings.ChurchLabel, directorySyncChanges.DirectoryId);
            await ((App)Application.Current).SetDirectoryPropertyHexColor(directorySyncChanges.DirectorySettings.HexColor, directorySyncChanges.DirectoryId);

            // The color resources change only when a hex color was sent, although the setter above
            // also stores a null. The light theme recolors primary, accent background and primary
            // text; the dark theme leaves the text color alone, and any other theme changes
            // nothing.
            if (directorySyncChanges.DirectorySettings.HexColor != null)
            {
                if (((App)Application.Current).AppTheme == App.Theme.Light)
                {
                    Application.Current.Resources["ColorPrimary"] = Color.FromHex(directorySyncChanges.DirectorySettings.HexColor);
                    Application.Current.Resources["ColorAccentBackground"] = Color.FromHex(directorySyncChanges.DirectorySettings.HexColor);
                    Application.Current.Resources["ColorTextPrimary"] = Color.FromHex(directorySyncChanges.DirectorySettings.HexColor);
                }
                else if (((App)Application.Current).AppTheme == App.Theme.Dark)
                {
                    Application.Current.Resources["ColorPrimary"] = Color.FromHex(directorySyncChanges.DirectorySettings.HexColor);
                    Application.Current.Resources["ColorAccentBackground"] = Color.FromHex(directorySyncChanges.DirectorySettings.HexColor);
                }
            }
        }

        /// <summary>
        /// Removes every row tagged with the given directory from twelve tables in one transaction,
        /// so either all of them are removed or none are. Runs on the thread pool, which keeps the
        /// blocking SQLite calls off the caller's thread. The Directory record itself is not
        /// touched, and the IsRunning flag is not checked.
        /// </summary>
        public async Task DeleteDirectoryFromDatabase(Guid directoryId)
        {
            await Task.Run(() =>
            {
                _dbConn.RunInTransaction(() =>
                {
                    _dbConn.Table<Cover>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<StaffMember>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<Family>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<FamilyEmail>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<FamilyPhone>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<Person>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<Group>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<GroupFamily>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<GroupPerson>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<DirectoryImage>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<PastorLetter>().Delete(d => d.DirectoryId == directoryId);
                    _dbConn.Table<ActivityPage>().Delete(d => d.DirectoryId == directoryId);
                });
            });
        }
    }
}
