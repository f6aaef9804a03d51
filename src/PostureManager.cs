/*
 * Singleton that ties camera capture, posture analysis, state history and on-screen warnings
 * together. Camera frames go to PostureAnalyzer. Each analysis result that passed its sanity check
 * and carries a user id becomes a PostureState in a quantizer with a 10-second interval. When the
 * user changes, the old series moves to an archive stack. A one-second timer saves unsaved states,
 * commits the series as a break after MinBreakTime of inactivity, shows or fades warnings, and
 * prompts for a profile when an unknown face persists. Init must run before Stop or Shutdown,
 * which use the popups it creates, and it subscribes the frame, analysis and timer handlers.
 * stateProcessingLock guards the quantizer between the analysis and timer handlers.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using OxyPlot;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;
using Custom.Windows;

namespace PostureMonitor
{
    class PostureManager : BindableBase, IDisposable
    {

        #region Instance and Fields
        public static readonly PostureManager Instance = new PostureManager();
        private readonly ApplicationManager applicationManager = ApplicationManager.Instance;
        private readonly CameraPipeline cameraPipeline = CameraPipeline.Instance;
        private readonly FaceRecognition faceRecognition = FaceRecognition.Instance;
        private readonly PostureAnalyzer postureAnalyzer = PostureAnalyzer.Instance;
        private readonly UserManager userManager = UserManager.Instance;

        private static readonly TimeSpan shortQuantizerInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Starts with a null user id. Analysed states always carry a user id, so the first state
        /// replaces this quantizer.
        /// </summary>
        private PostureStateQuantizer shortQuantizer = new PostureStateQuantizer(null, shortQuantizerInterval);
        /// <summary>
        /// Finished series, newest on top. It is read with LINQ outside stateProcessingLock, which
        /// ConcurrentStack allows.
        /// </summary>
        private readonly ConcurrentStack<IPostureStateSeries> stateSeriesArchive = new ConcurrentStack<IPostureStateSeries>();

        /// <summary>
        /// System.Timers.Timer with a 1000 ms interval. Elapsed fires on a thread-pool thread, not
        /// the UI thread.
        /// </summary>
        private readonly Timer stateProcessingTimer = new Timer(1000);
        private readonly object stateProcessingLock = new object();

        private PopUp popupWindow;
        private FadingPopupControl startingNoticePopup;

        /// <summary>
        /// Serves as the threshold both for time since the last user change and for how long a face
        /// has been detected.
        /// </summary>
        private TimeSpan UNRECOGNIZED_USER_PROMPT_DELAY = TimeSpan.FromMinutes(1);

        public TimeSpan? SittingTimeWithoutBreak { get { return GetCurrentSeries().Duration; } }
        public double RecentAverageQuality
        {
            get
            {
                // Gives NaN when no state has been recorded yet for the current quantizer.
                if (shortQuantizer.IsEmpty) return Double.NaN;
                return GetCurrentSeries().CalcRecentAverageQuality(userManager.CurrentUserSettings.SlouchWarnTime);
            }
        }
        #endregion

        #region Constructors
        private PostureManager() { }

        public void Init()
        {
            // The database is read only at runtime, not in the designer. Loading uses the current
            // user's MinBreakTime.
            if (LicenseManager.UsageMode == LicenseUsageMode.Runtime)
            {
                try
                {
                    List<IPostureStateSeries> storedSeries = Db.LoadAllPostureStateSeries(userManager.CurrentUserSettings.MinBreakTime);
                    if (storedSeries.Count > 0)
                    {
                        stateSeriesArchive.PushRange(storedSeries.ToArray());
                    }

                }
                catch (Exception ex)
                {
                    // A load failure is reported, and initialisation carries on with an empty
                    // archive.
                    MessageBox.Show("Error reading posture history database.\n" + ex.Message, "Posture Monitor Initialization", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }

            popupWindow = new PopUp();
            startingNoticePopup = new FadingPopupControl();

            cameraPipeline.OnCameraFrameEvent += HandleCameraFrameEvent;
            postureAnalyzer.OnPostureAnalyzedEvent += HandlePostureAnalyzedEvent;
            stateProcessingTimer.Elapsed += StateTimerTick;
        }

        public async Task<bool> Start()
        {
            // Runs on the thread pool. It returns true at once if capture is already active and
            // false when the application is disabled. Startup exceptions are shown and turned into
            // false.
            return await Task.Run(() =>
            {
                if (cameraPipeline.IsActive)
                {
                    return true;
                }

                if (applicationManager.IsDisabled)
                {
                    return false;
                }

                try
                {
                    if (userManager.HasUsers)
                    {
                        // Shown only when users exist. It is closed by the first camera frame or
                        // by Stop.
                        startingNoticePopup.ShowPopup("Initializing RealSense camera.", false);
                    }

                    cameraPipeline.Start();
                    stateProcessingTimer.Start();

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            });
        }

        public async Task Stop()
        {
            // The timer stops first, so no new ticks save data or show warnings while capture is
            // stopping.
            stateProcessingTimer.Stop();
            popupWindow.FadeOut();

            if (startingNoticePopup.IsOpen)
            {
                startingNoticePopup.ClosePopup();
            }

            await Task.Run(() =>
            {
                cameraPipeline.Stop();
                // Stores the remaining unsaved states of the current series after the camera has
                // stopped.
                SaveStateData(GetCurrentSeries());
            });
        }


        /// <summary>
        /// Synchronous counterpart of Stop that also closes the warning popup and the database.
        /// </summary>
        public void Shutdown()
        {
            stateProcessingTimer.Stop();
            popupWindow.FadeOut();

            cameraPipeline.Stop();
            SaveStateData(GetCurrentSeries());

            popupWindow.Close();
            Db.Close();
        }

        public void RegisterUserPassive(string registerPrompt)
        {
            // Not awaited. The callback opens the selection dialog without forcing a new user, and
            // only when the detected face id maps to no known user.
            faceRecognition.SetUserInBackground(async (FaceInfo fi) =>
            {
                if (userManager.SwitchUserByFaceId(fi.faceId) == null)
                {
                    await userManager.ShowSelectUserDialog(registerPrompt, fi.faceId, false);
                }
            });
        }

        public async Task<User> RegisterAndCalibrate(string registerPrompt, bool forceUserDialog = false, bool forceNewUser = false, bool calibrate = true)
        {
            // Starts capture if needed, because face recognition depends on it. A failed start
            // returns null without registering anyone.
            if (!cameraPipeline.IsActive)
            {
                bool isRunning = await this.Start();
                if (!isRunning) return null;
            }

            // The task completes through one of the two callbacks: the user on success, null when
            // the dialog returns no user or no valid readings are obtained.
            var userTaskSource = new TaskCompletionSource<User>();

            // The first callback gets the detected face. The second runs when no valid body
            // readings were obtained.
            faceRecognition.SetUserInteractive(
                async (FaceInfo fi) =>
                {
                    User user = userManager.SwitchUserByFaceId(fi.faceId);
                    // forceUserDialog opens the dialog even when the face already matches a user.
                    if(user == null || forceUserDialog)
                    {
                        user = await userManager.ShowSelectUserDialog(registerPrompt, fi.faceId, forceNewUser);
                    }

                    if(user == null)
                    {
                        userTaskSource.SetResult(null);
                        return;
                    }

                    if (calibrate)
                    {
                        // Calibrates from the analyzer's most recent frame. On failure a warning
                        // is shown, but the user is still returned.
                        if (!postureAnalyzer.CalibrateUser(user?.Id, postureAnalyzer.LastProcessingFrame))
                        {
                            MessageBox.Show("Failed to select or create user profile.", "Calibration Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    userTaskSource.SetResult(user);
                },
                () =>
                {
                    MessageBox.Show("The application could not get valid readings of your body.\nPlease make sure that your face and body are properly captured and try again.",
                        "Calibration Failure", MessageBoxButton.OK, MessageBoxImage.Warning);
                    userTaskSource.SetResult(null);
                }
            );

            return await userTaskSource.Task;
        }
        #endregion

        #region Managing Capture

        protected void HandleCameraFrameEvent(DateTime timestamp, Bitmap depthBitmap, int? faceId, Rectangle faceRect, float faceAvgDepth)
        {
            if (startingNoticePopup.IsOpen)
            {
                startingNoticePopup.ClosePopup();
            }

            // Holds the bitmap's monitor during analysis, so any other code that locks the same
            // bitmap waits until it finishes.
            lock (depthBitmap)
            {
                postureAnalyzer.AnalyzeBodyAndPosture(timestamp, depthBitmap, faceId, faceRect);
            }
        }
        #endregion

        #region Managing Posture Processing and State

        protected void HandlePostureAnalyzedEvent(ProcessingFrame processingFrame)
        {
            // Frames that failed the sanity check or have no user id are dropped without any
            // notification.
            if (!processingFrame.sanityCheckPassed || processingFrame.userId == null) return;

            PostureState state = new PostureState(processingFrame.timestamp, processingFrame.userId, processingFrame.faceId, processingFrame.postureQuality);

            lock (stateProcessingLock)
            {
                // When the user changes, the old user's series is archived and a fresh quantizer
                // starts for the new user.
                if (shortQuantizer.UserId != state.UserId)
                {
                    CommitStates();
                    shortQuantizer = new PostureStateQuantizer(state.UserId, shortQuantizerInterval);
                }

                shortQuantizer.Add(state);
            }

            // Notifications are raised outside the lock, so subscribers can call back into this
            // class without holding it.
            NotifyPropertyChanged("RecentAverageQuality");
            OnDataUpdateEvent?.Invoke();
        }

        public event Action OnDataUpdateEvent;

        protected void StateTimerTick(Object source, ElapsedEventArgs e)
        {
            try
            {
                IPostureStateSeries currentSeries = null;
                // C# locks are reentrant, so SaveStateData taking the same lock inside this block
                // does not deadlock.
                lock (stateProcessingLock)
                {
                    // periodic store of unsaved data
                    if (!shortQuantizer.IsEmpty)
                    {
                        currentSeries = GetCurrentSeries();

                        if (postureAnalyzer.IsCalibrated)
                        {
                            SaveStateData(currentSeries);

                            // A null EndTime gives a null span, and comparing null with a TimeSpan
                            // is false, so no commit happens.
                            TimeSpan? timeSinceLastActivity = currentSeries.EndTime != null ? DateTime.Now - currentSeries.EndTime : null;

                            // Check if current state has been deactivated for long enough to be committed as a break
                            if (timeSinceLastActivity > userManager.CurrentUserSettings.MinBreakTime)
                            {
                                CommitStates();
                            }
                        }
                    }

                    // Runs even when currentSeries is null, in which case only the bad-detection
                    // warning can appear.
                    CheckForWarnings(currentSeries);
                }

                NotifyPropertyChanged("SittingTimeWithoutBreak");

                // Prompt for a user profile when an unrecognized person has been detected for too long.
                if (!userManager.IsUserRecognized &&
                    userManager.LastUserTime > UNRECOGNIZED_USER_PROMPT_DELAY &&
                    faceRecognition.IsFaceDetected &&
                    faceRecognition.LastFaceDuration > UNRECOGNIZED_USER_PROMPT_DELAY &&
                    postureAnalyzer.LastBodyValid &&
                    !userManager.IsUserSelectionDialogOpen)
                {
                    RegisterUserPassive("An unrecognized face has been detected.");
                }
            }
            catch (Exception ex)
            {
                // Shown here because System.Timers.Timer would otherwise swallow exceptions thrown
                // in Elapsed.
                MessageBox.Show($"{ex.Message}\n{ex.StackTrace}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void CommitStates()
        {
            // move current state to archive
            PostureStateSeries<PostureState> stateSeries = shortQuantizer.ArchiveSeries();
            // ArchiveSeries can return null; in that case nothing is pushed.
            if (stateSeries != null)
            {
                stateSeriesArchive.Push(stateSeries);
            }
        }
        #endregion

        #region Save/Load State and Quality Data
        protected void SaveStateData(IPostureStateSeries currentSeries)
        {
            lock (stateProcessingLock)
            {
                Db.SaveUnsavedPostureStates(currentSeries, shortQuantizer.LastOpenStateTime());
            }
        }

        public IPostureStateSeries GetCurrentSeries()
        {
            return shortQuantizer.GetCurrentSeries();
        }

        public IEnumerable<IPostureStateSeries> GetCurrentUserStateSeriesArchive()
        {
            // Only series whose user id equals the last recognized user's id are returned. A null
            // id matches only series with a null user.
            int? userId = userManager.LastRecognizedUser?.Id;
            return stateSeriesArchive.Where(s => s.UserId == userId);
        }

        public IEnumerable<IPostureStateSeries> GetAllCurrentUserStateSeries()
        {
            // The stack enumerates newest first, and the current series is appended after the
            // archived ones.
            return GetCurrentUserStateSeriesArchive().Concat(new IPostureStateSeries[] { GetCurrentSeries() });
        }
        #endregion

        #region Posture Warnings
        private void CheckForWarnings(IPostureStateSeries currentSeries)
        {
            String warningMessage = "";
            bool criticalWarning = false;

            if (postureAnalyzer.IsBadDetection)
            {
                warningMessage += "PostureMonitor is unable to detect your posture.\nPlease follow instructions for proper detection.\n";
            }
            
            if (currentSeries != null)
            {
                // Both the recent average over SlouchWarnTime and the instantaneous quality must
                // fall below a threshold. For example, an average of 50 with a current reading of
                // 20 gives the non-critical message, because the average is not below 33.
                double warnAverage = currentSeries.CalcRecentAverageQuality(userManager.CurrentUserSettings.SlouchWarnTime);

                if (warnAverage < 66 && postureAnalyzer.PostureQuality < 66)
                {
                    if (warnAverage < 33 && postureAnalyzer.PostureQuality < 33)
                    {
                        warningMessage += "Your posture is extremely bad! Please correct it.\nIf you're feeling tired, take a break.\n";
                        criticalWarning = true;
                    }
                    else
                    {
                        warningMessage += "Your posture is bad; please correct it.\nIf you're feeling tired, take a break.\n";
                    }
                }

                TimeSpan? currentSittingTime = currentSeries.Duration;
                if (currentSittingTime > userManager.CurrentUserSettings.BreakWarnInterval)
                {
                    // Sitting time is formatted as hours and minutes, so 65 minutes appears as
                    // 1:05.
                    warningMessage += $"You haven't taken a break in over {currentSittingTime:h\\:mm}. Please take a break!";

                    // Nested inside the warn-interval check, so the critical flag is set only
                    // after the break warning has already been added.
                    if (currentSittingTime > userManager.CurrentUserSettings.BreakCriticalInterval)
                    {
                        criticalWarning = true;
                    }
                }

            }

            // Any warning fades the popup in with its text. With no warnings, the popup is faded
            // out only if it is currently visible.
            if (warningMessage != "")
            {
                popupWindow.FadeInWithText(warningMessage, criticalWarning);
            }
            else if (popupWindow.IsVisible)
            {
                popupWindow.FadeOut();
            }
        }

        #endregion

        #region Nonsense
        public void Dispose()
        {
            // Only the timer is disposed here. The popups and the database are closed in Shutdown.
            stateProcessingTimer?.Dispose();
        }
        #endregion

    }
}
