/*
 * Stores users and posture samples in a SQLite file in the user's roaming application-data folder.
 * The connection and both table queries are static fields, so the first use of any member opens
 * the file and creates the tables. Work on each table is serialized by locking that table's query
 * object. lastSavedTimestamp records the newest posture-state time that has been loaded or
 * written, and SaveUnsavedPostureStates uses it to skip samples that are already stored.
 */
using SQLite.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

using SQLite.Net.Platform.Win32;

namespace PostureMonitor {
    class Db {

        private static SQLiteConnection CreateDB() {
            var dbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PostureMonitor");
            Directory.CreateDirectory(dbFolder);

            var dbPath = Path.Combine(dbFolder, "PostureMonitor.db");
            // storeDateTimeAsTicks keeps DateTime columns as tick counts.
            SQLiteConnection conn = new SQLiteConnection(new SQLitePlatformWin32(), dbPath, storeDateTimeAsTicks: true);
            
            conn.CreateTable<User>();
            conn.CreateTable<PostureState>();

            return conn;
        }

        /// <summary>
        /// Static initializers run in textual order, so Conn must stay above the TableQuery fields,
        /// which call Conn.Table.
        /// </summary>
        private static readonly SQLiteConnection Conn = CreateDB();
        private static readonly TableQuery<User> UserTable = Conn.Table<User>();
        private static readonly TableQuery<PostureState> PostureStateTable = Conn.Table<PostureState>();

        private static DateTime lastSavedTimestamp = DateTime.MinValue;


        public static List<User> LoadAllUsers() {
            // Each loaded user gets AfterLoad, the counterpart of the BeforeSave call in SaveUser.
            lock (UserTable) {
                var result = UserTable.ToList();
                result.ForEach(u => u.AfterLoad());
                return result;
            }
        }

        public static void SaveUser(User user) {
            lock (UserTable) {
                // Updated is set before BeforeSave runs. Id 0 marks a user that was never
                // inserted.
                user.Updated = DateTime.Now;
                user.BeforeSave();
                if (user.Id == 0)
                    Conn.Insert(user);
                else
                    Conn.Update(user);
            }
        }

        public static void DeleteUser(int userId) {
            lock (UserTable) {
                Conn.Delete<User>(userId);
            }
        }

        public static List<IPostureStateSeries> LoadAllPostureStateSeries(TimeSpan minBreakTime) {
            List<PostureState> allPostureStates = LoadAllPostureStates();
            // All stored states are quantized to one minute into one series, which is then split
            // using minBreakTime.
            var quantizer = new PostureStateQuantizer(null, TimeSpan.FromMinutes(1));
            quantizer.AddAll(allPostureStates);
            return quantizer.GetCurrentSeries().BreakIntoContinuousSeries(minBreakTime);
        }

        public static List<PostureState> LoadAllPostureStates() {
            lock (PostureStateTable) {
                var result = PostureStateTable.ToList();
                if (result.Count > 0) {
                    // The last row returned, in local time, moves lastSavedTimestamp forward so
                    // that later saves skip states already in the table.
                    UpdateLastSavedTimestamp(result.Last().Time.ToLocalTime());
                }
                return result;
            }
        }

        public static void SaveUnsavedPostureStates(IEnumerable<PostureState> states, DateTime? maxTime) {
            if (maxTime == null) maxTime = DateTime.MaxValue;
            lock (PostureStateTable) {
                foreach (var state in states) {
                    // Both bounds are strict, and states without a user are skipped. Example: with
                    // lastSaved at 10:00, states at 10:00 and 10:01 write only 10:01. Because the
                    // mark moves forward inside the loop, the input must be in ascending time
                    // order, or an earlier state placed after a later one is skipped.
                    if (state.Time > lastSavedTimestamp && state.Time < maxTime && state.UserId != null) {
                        Conn.InsertOrReplace(state);
                        UpdateLastSavedTimestamp(state.Time);
                    }
                }
            }
        }

        public static void SavePostureState(PostureState state) {
            lock (PostureStateTable) {
                // Unlike the batch save, this writes regardless of time or UserId.
                Conn.InsertOrReplace(state);
                UpdateLastSavedTimestamp(state.Time);
            }
        }

        private static void UpdateLastSavedTimestamp(DateTime timestamp) {
            // The mark only moves forward, so loading or saving an older state never makes
            // already-saved states eligible again.
            if (timestamp > lastSavedTimestamp) {
                lastSavedTimestamp = timestamp;
            }
        }

        public static void Close() {
            Conn.Close();
        }
    }
}
