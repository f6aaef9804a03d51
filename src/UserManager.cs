/*
 * Keeps all users from Db in memory, keyed by user id, and maps face ids to users. It tracks
 * LastUser, the user currently identified or null, and LastRecognizedUser, the most recent
 * non-null user, whose settings are served as the current settings. Each change to users or their
 * faces is saved through Db immediately. Changes to the tracked users raise property notifications
 * and record the user's id in application settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace PostureMonitor
{
    internal class UserManager : BindableBase
    {
        public static readonly UserManager Instance = new UserManager();

        /// <summary>
        /// Replaced as a whole by Init(); other methods update it in place.
        /// </summary>
        private ConcurrentDictionary<int, User> usersById = new ConcurrentDictionary<int, User>();

        public ICollection<User> Users => usersById.Values;

        public User LastUser { get; private set; }

        public string LastUserName => LastUser?.Name;

        public User LastRecognizedUser { get; private set; }

        /// <summary>
        /// Based on LastUser, so it turns false when the face is lost even though
        /// LastRecognizedUser is kept.
        /// </summary>
        public bool IsUserRecognized => LastUser != null;

        public TimeSpan LastUserTime => DateTime.Now - lastUserChangeTime;

        public bool IsUserSelectionDialogOpen => userWindow?.IsVisible ?? false;

        /// <summary>
        /// Falls back to one shared default instance when nobody has been recognized.
        /// </summary>
        public UserSettings CurrentUserSettings => (LastRecognizedUser?.Settings) ?? dummySettings;

        DateTime lastUserChangeTime = DateTime.Now;
        UserSettings dummySettings = new UserSettings();
        UserWindow userWindow;

        private UserManager()
        {
            // Supress default constructor for noncreatable class
        }

        /// <summary>
        /// Fills a new dictionary and then swaps the reference, so readers never see a half-loaded
        /// set. Only LastRecognizedUser is restored, and only for a positive id still present in
        /// the database. LastUser stays null.
        /// </summary>
        public void Init()
        {
            var users = Db.LoadAllUsers();
            var usersCopy = new ConcurrentDictionary<int, User>();
            foreach (User user in users)
            {
                usersCopy[user.Id] = user;
            }
            usersById = usersCopy;

            // Restore last recognized user
            int lastUserId = Properties.Settings.Default.LastUserId;
            if (lastUserId > 0 && usersById.ContainsKey(lastUserId))
            {
                LastRecognizedUser = usersById[lastUserId];
                NotifyPropertyChanged(nameof(LastRecognizedUser));
            }
        }

        public bool HasUsers => !usersById.IsEmpty;

        public async Task<User> ShowSelectUserDialog(string prompt, int? faceId, bool forceNewUser)
        {
            // The window is built and shown on the UI dispatcher. While the dialog runs,
            // userWindow is set, which is what IsUserSelectionDialogOpen reports. The chosen user,
            // possibly null, becomes LastUser.
            return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                userWindow = new UserWindow();
                userWindow.Owner = System.Windows.Application.Current.MainWindow;
                User user = userWindow.ShowUserDialog(prompt, faceId, forceNewUser);
                userWindow = null;
                ReplaceLastUser(user);
                return user;
            });
        }

        public bool IsFaceLinkedToUser(int? faceId)
        {
            return FindUserByFaceId(faceId) != null;
        }

        public bool UserNameExists(string userName)
        {
            return FindUserByName(userName) != null;
        }

        /// <summary>
        /// The face is first taken from any user that holds it, so each face id belongs to at most
        /// one user. The user is keyed by its Id as it stands after saving.
        /// </summary>
        public User CreateUser(string name, int faceId, Bitmap facePicture)
        {
            RemoveFace(faceId);
            User user = new User(name, faceId);
            user.Picture = facePicture;
            Db.SaveUser(user);
            usersById[user.Id] = user;
            return user;
        }

        /// <summary>
        /// Returns null if the id was not loaded; the database delete is still issued. LastUser and
        /// LastRecognizedUser are left unchanged.
        /// </summary>
        public User DeleteUser(int userId)
        {
            User removedUser;
            usersById.TryRemove(userId, out removedUser);
            Db.DeleteUser(userId);
            return removedUser;
        }

        public void SaveCurrentUser()
        {
            if (LastRecognizedUser != null)
            {
                Db.SaveUser(LastRecognizedUser);
            }
        }

        /// <summary>
        /// Unknown user ids are ignored. A face already on this user is removed and added again,
        /// saving twice.
        /// </summary>
        public void AddFaceToUser(int faceId, int userId, Bitmap facePicture)
        {
            User user = FindUserById(userId);
            if (user != null)
            {
                RemoveFace(faceId);
                user.FaceIds.Add(faceId);
                user.Picture = facePicture;
                Db.SaveUser(user);
            }
        }

        public void RemoveFace(int faceId)
        {
            User user = FindUserByFaceId(faceId);
            if (user != null)
            {
                user.FaceIds.Remove(faceId);
                Db.SaveUser(user);
            }
        }

        public User FindUserById(int? userId)
        {
            if (userId == null || !usersById.ContainsKey((int)userId)) return null;
            return usersById[(int)userId];
        }

        /// <summary>
        /// Scans every user. FirstOrDefault yields the default pair (key 0, null user) when nothing
        /// matches, and that pair is what the comparison detects.
        /// </summary>
        private User FindUserByFaceId(int? faceId)
        {
            if (faceId == null) return null;
            var user = usersById.FirstOrDefault(u => u.Value?.FaceIds?.Contains((int)faceId) == true);
            if (!user.Equals(default(KeyValuePair<int, User>)))
            {
                return user.Value;
            }
            return null;
        }

        private User FindUserByName(string name)
        {
            if (name == null) return null;
            // string.Equals is ordinal and case-sensitive, so names differing only in case count
            // as different.
            var user = usersById.FirstOrDefault(u => name.Equals(u.Value?.Name));
            if (!user.Equals(default(KeyValuePair<int, User>)))
            {
                return user.Value;
            }
            return null;
        }

        /// <summary>
        /// An unknown face sets LastUser to null but keeps LastRecognizedUser.
        /// </summary>
        public User SwitchUserByFaceId(int? faceId)
        {
            User user = FindUserByFaceId(faceId);
            ReplaceLastUser(user);
            return user;
        }

        public void ResetLastRecognizedUser()
        {
            LastRecognizedUser = null;
            ReplaceLastUser(null);
            NotifyPropertyChanged(nameof(LastRecognizedUser));
        }

        /// <summary>
        /// Does nothing when the user is unchanged, so the change time and notifications only move
        /// on a real switch. A null user clears LastUser but leaves LastRecognizedUser and the
        /// stored id in place.
        /// </summary>
        protected User ReplaceLastUser(User user)
        {
            if (LastUser != user)
            {
                LastUser = user;
                lastUserChangeTime = DateTime.Now;

                if (user != null && LastRecognizedUser != user)
                {
                    LastRecognizedUser = user;
                    Properties.Settings.Default.LastUserId = user?.Id ?? -1;
                    NotifyPropertyChanged(nameof(LastRecognizedUser));
                }

                NotifyPropertyChanged(nameof(LastUser));
                NotifyPropertyChanged(nameof(LastUserName));
            }
            return user;
        }
    }
}
