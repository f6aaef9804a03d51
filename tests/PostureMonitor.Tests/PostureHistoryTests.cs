/*
 * Checks how posture states are grouped over time. PostureStateQuantizer averages states into
 * fixed slots and archives them. Db stores users and posture states, writes only finished
 * attributed states once each, and splits them into sittings by gap and user. The Db test needs
 * TestAppData to redirect ApplicationData first. Its posture-state assertions read back everything
 * Db holds, so they expect a database with no posture states at the start.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace PostureMonitor.Tests
{
    public class PostureHistoryTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Local);

        [Fact]
        public void QuantizerAveragesSlotsAndArchivesTheSittingSeries()
        {
            // As PostureManager makes its short quantizer: one user, 10-second slots.
            var quantizer = new PostureStateQuantizer(7, TimeSpan.FromSeconds(10));
            double[] qualities = { 90, 80, 70, 60, 40, 30 };
            int[] seconds = { 0, 3, 6, 12, 15, 21 };
            for (int i = 0; i < seconds.Length; i++)
            {
                quantizer.Add(new PostureState(T0.AddSeconds(seconds[i]), 7, 3, qualities[i]));
            }

            var series = quantizer.GetCurrentSeries();
            // The slots start at T0: seconds 0, 3 and 6 average (90+80+70)/3 = 80, seconds 12 and
            // 15 give 50, and second 21 gives 30. Duration runs from the first slot start to the
            // last, 0 to 20 s.
            Assert.Equal(new double[] { 80, 50, 30 }, series.Select(s => s.PostureQuality));
            Assert.Equal(TimeSpan.FromSeconds(20), series.Duration);
            // The last 10 s cover the slots at 10 and 20 s, so the result is (50+30)/2 = 40.
            Assert.Equal(40, series.CalcRecentAverageQuality(TimeSpan.FromSeconds(10)));
            Assert.Equal(T0.AddSeconds(20), quantizer.LastOpenStateTime());

            // Archiving hands out the series and empties the quantizer, so a second call gives
            // null and the empty series averages to NaN.
            var archived = quantizer.ArchiveSeries();
            Assert.Equal(7, archived.UserId);
            Assert.Equal(3, archived.Count());
            Assert.True(quantizer.IsEmpty);
            Assert.Null(quantizer.ArchiveSeries());
            Assert.True(double.IsNaN(quantizer.GetCurrentSeries().CalcAverageQuality()));
        }

        [Fact]
        public void DbRoundTripsUsersAndSavesOnlyFinishedAttributedStates()
        {
            _ = TestAppData.Folder;
            var user = new User("Ann", 101);
            user.FaceIds.Add(102);
            user.Settings.MinBreakTime = TimeSpan.FromMinutes(7);
            user.Calibration = new BodyMeasure { HeadTop = 90, Width = 200, HeadLead = 12.5 };
            user.Picture = new Bitmap(4, 3);
            user.Picture.SetPixel(1, 2, Color.Red);
            Db.SaveUser(user);
            // Saving assigns the new user's Id.
            Assert.NotEqual(0, user.Id);

            User loaded = Db.LoadAllUsers().Single(u => u.Id == user.Id);
            Assert.Equal("Ann", loaded.Name);
            Assert.Equal(new[] { 101, 102 }, loaded.FaceIds);
            Assert.Equal(TimeSpan.FromMinutes(7), loaded.Settings.MinBreakTime);
            Assert.Equal(12.5, loaded.Calibration.HeadLead);
            // The picture survives the round trip pixel by pixel.
            Assert.Equal(Color.Red.ToArgb(), loaded.Picture.GetPixel(1, 2).ToArgb());

            Db.DeleteUser(user.Id);
            Assert.DoesNotContain(Db.LoadAllUsers(), u => u.Id == user.Id);

            // States of the open slot (from T0 + 20 s on) and states with no user stay unsaved.
            var quantizer = new PostureStateQuantizer(1, TimeSpan.FromSeconds(10));
            quantizer.Add(new PostureState(T0, 1, 5, 80));
            quantizer.Add(new PostureState(T0.AddSeconds(10), 1, 5, 60));
            quantizer.Add(new PostureState(T0.AddSeconds(20), 1, 5, 40));
            // LastOpenStateTime is T0 + 20 s here, so only the states at T0 and T0 + 10 s are
            // written.
            Db.SaveUnsavedPostureStates(quantizer.GetCurrentSeries(), quantizer.LastOpenStateTime());
            Db.SaveUnsavedPostureStates(new[] { new PostureState(T0.AddSeconds(30), null, null, 10) }, null);
            Assert.Equal(new double[] { 80, 60 }, Db.LoadAllPostureStates().Select(s => s.PostureQuality));

            // Already saved states are not written again, though their values changed.
            Db.SaveUnsavedPostureStates(new[] { new PostureState(T0, 1, 5, 0) }, null);
            Assert.Equal(80, Db.LoadAllPostureStates().First().PostureQuality);

            // After a gap longer than the break, and at a change of user, a new sitting starts.
            Db.SaveUnsavedPostureStates(new[]
            {
                new PostureState(T0.AddMinutes(10), 1, 5, 70),
                new PostureState(T0.AddMinutes(11), 2, 6, 50),
            }, null);
            // The gap from T0 + 10 s to T0 + 10 min exceeds 5 min, which splits user 1. The switch
            // to user 2 splits again.
            var sittings = Db.LoadAllPostureStateSeries(TimeSpan.FromMinutes(5));
            Assert.Equal(new int?[] { 1, 1, 2 }, sittings.Select(s => s.UserId));
            Assert.Equal(new[] { 1, 1, 1 }, sittings.Select(s => s.Count()));
            // Four states give three counts of 1, so the first sitting's two states come back as
            // one entry. Both user-1 sittings average 70: (80+60)/2, and the lone 70.
            Assert.Equal(70, sittings[0].CalcAverageQuality());
        }
    }
}
