/*
 * A user record for the SQLite.Net table. Id, Name and Updated are stored as they are. Face ids,
 * picture, settings and calibration are ignored by the table and carried in the string and byte
 * columns. BeforeSave fills those columns from the live members as JSON and PNG, and AfterLoad
 * rebuilds the members from the columns. The live members and the stored columns only agree after
 * the matching call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace PostureMonitor
{
    public class User
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime Updated { get; set; }

        [Ignore]
        public List<int> FaceIds { get; set; } = new List<int>();
        [Ignore]
        public Bitmap Picture { get; set; }
        [Ignore]
        public UserSettings Settings { get; set; } = new UserSettings();
        /// <summary>
        /// The body at the calibrated posture; null until the user is calibrated.
        /// </summary>
        [Ignore]
        public BodyMeasure Calibration { get; set; }

        // Stored columns for the members above (BeforeSave, AfterLoad).
        public string FaceIdsData { get; set; }
        public byte[] PictureData { get; set; }
        public string SettingsData { get; set; }
        public string CalibrationData { get; set; }

        public User() { }

        public User(string name, int faceId)
        {
            Name = name;
            // Records the face the new user is first recognised by.
            FaceIds.Add(faceId);
        }

        public void BeforeSave()
        {
            FaceIdsData = JsonConvert.SerializeObject(FaceIds);
            SettingsData = JsonConvert.SerializeObject(Settings);
            CalibrationData = JsonConvert.SerializeObject(Calibration);
            // Cleared first so that a user without a picture stores no stale bytes.
            PictureData = null;
            if (Picture != null)
            {
                using (var stream = new MemoryStream())
                {
                    Picture.Save(stream, ImageFormat.Png);
                    PictureData = stream.ToArray();
                }
            }
        }

        public void AfterLoad()
        {
            // A null column becomes an empty string and deserializes to null, so the face ids and
            // settings fall back to fresh defaults. A missing or null Calibration stays null,
            // which means uncalibrated.
            FaceIds = JsonConvert.DeserializeObject<List<int>>(FaceIdsData ?? "") ?? new List<int>();
            Settings = JsonConvert.DeserializeObject<UserSettings>(SettingsData ?? "") ?? new UserSettings();
            Calibration = JsonConvert.DeserializeObject<BodyMeasure>(CalibrationData ?? "");
            // The bitmap keeps its stream, so the stream stays open.
            Picture = PictureData == null ? null : new Bitmap(new MemoryStream(PictureData));
        }
    }
}
