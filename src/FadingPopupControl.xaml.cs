using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PostureMonitor {
	public partial class FadingPopupControl : UserControl {
		/// <summary>
		/// True while a shown popup has asked to disable the parent. parentWindowEnabled holds the
		/// state to restore.
		/// </summary>
		private bool disableParentWindow;
		private bool parentWindowEnabled = true;
		private bool isOpen;
		private readonly TimeSpan FLASH_DURATION = TimeSpan.FromSeconds(1.2);

		private Window ParentWindow { get; set; }

		/// <summary>
		/// MainWindow may still be null here, before any window opens. ShowPopup then places the
		/// popup over the work area.
		/// </summary>
		public FadingPopupControl() : this(Application.Current.MainWindow) { }

		public FadingPopupControl(Window parentWindow) {
			InitializeComponent();
			this.ParentWindow = parentWindow;
		}

		protected override void OnInitialized(EventArgs e) {
			base.OnInitialized(e);
		}

		public bool IsOpen {
			get { return isOpen; }
		}

		/// <summary>
		/// Show and close are queued on the dispatcher in this order, so the fade starts after the
		/// message is set.
		/// </summary>
		public void FlashPopup(string message, bool disableParentWindow = false) {
			this.ShowPopup(message, disableParentWindow);
			this.ClosePopup(FLASH_DURATION);
		}

		/// <summary>
		/// Shows a message in the fading popup. The message will remain visible until ClosePopup() is called.
		/// </summary>
		public void ShowPopup(string message, bool disableParentWindow = false) {
			// Set at once on the calling thread, while the visual changes run later on the
			// dispatcher.
			isOpen = true;
			this.Dispatcher.InvokeAsync(() => {
				// A fade still pending from an earlier flash or close would close this popup too.
				((Storyboard)this.Resources["StatusFader"]).Stop(popupBackground);
				// While an earlier popup still holds the parent window disabled, the state saved
				// before it is kept and restored on close.
				if (!this.disableParentWindow) {
					this.parentWindowEnabled = ParentWindow?.IsEnabled ?? true;
				}
				this.disableParentWindow |= disableParentWindow;
				if (disableParentWindow && ParentWindow != null) {
					ParentWindow.IsEnabled = false;
				}
				popupBackground.Opacity = 0.9;
				popupLabel.Content = message;
				popup.PlacementTarget = ParentWindow;

				// Handle the case where FadingPopupControl is used as a splash screen before a window is opened
				if (ParentWindow == null) {
					popup.PlacementRectangle = SystemParameters.WorkArea;
					popup.IsOpen = true;
				}
				else { // Regular case
					popup.IsOpen = ParentWindow.IsVisible;
					// Removed first so that repeated shows attach each handler only once.
					ParentWindow.LocationChanged -= ParentWindowLocationChangeHandler;
					ParentWindow.IsVisibleChanged -= ParentWindowVisibilityChangeHandler;
					ParentWindow.LocationChanged += ParentWindowLocationChangeHandler;
					ParentWindow.IsVisibleChanged += ParentWindowVisibilityChangeHandler;
				}
			});
		}

		/// <summary>
		/// The way to force Popup to follow move of its ParentWindow is to change one of its offsets
		/// </summary>
		private void ParentWindowLocationChangeHandler(object sender, EventArgs e) {
			// The net offset is unchanged. The two writes only make the popup recompute its
			// position.
			popup.HorizontalOffset = popup.HorizontalOffset + 1;
			popup.HorizontalOffset = popup.HorizontalOffset - 1;
		}

		private void ParentWindowVisibilityChangeHandler(object sender, DependencyPropertyChangedEventArgs e) {
			popup.IsOpen = ParentWindow.IsVisible;
		}

		/// <summary>
		/// Closes the popup immediately.
		/// </summary>
		public void ClosePopup() {
			this.ClosePopup(TimeSpan.Zero);
		}

		/// <summary>
		/// Closes the popup after a specified delay.
		/// </summary>
		public void ClosePopup(TimeSpan delay) {
			isOpen = false;
			this.Dispatcher.InvokeAsync(() => {
				Storyboard statusFader = (Storyboard)this.Resources["StatusFader"];
				// FillBehavior.Stop drops the animated opacity when the fade ends, so the
				// Completed handler sets opacity to 0 itself.
				statusFader.FillBehavior = FillBehavior.Stop;
				statusFader.BeginTime = delay;
				// Begun as controllable so that ShowPopup can stop a fade that is still pending.
				statusFader.Begin(popupBackground, true);
			});
		}

		private void StatusFader_Completed(object sender, EventArgs e) {
			popupBackground.Opacity = 0;
			popup.Visibility = Visibility.Hidden;
			if (ParentWindow != null) {
				ParentWindow.LocationChanged -= ParentWindowLocationChangeHandler;
				ParentWindow.IsVisibleChanged -= ParentWindowVisibilityChangeHandler;
			}
			popup.IsOpen = false;
			if (disableParentWindow && ParentWindow != null) {
				// Restores the enabled state saved when the first disabling popup opened.
				ParentWindow.IsEnabled = parentWindowEnabled;
			}
			disableParentWindow = false;
		}
	}
}
