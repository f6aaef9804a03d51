/*
 * Checks that the app is installed and asks a web service whether this version is still allowed to
 * run, and disables the app when it is not. CheckInstall and CheckUpdate both use ReadInstData,
 * which looks up an installation identifier in the registry. CheckUpdate calls FetchUpdateData,
 * which adds the version and identifier to the query string and gets the JSON through
 * GetHttpContent. Both network failures and parse failures come back as null. Any status other
 * than current or old sets the static disabled flag, which IsDisabled exposes and which triggers
 * the shared fading popup.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace PostureMonitor {
	/// <summary>
	/// Shape of the update JSON; if the status field is missing, the default expired stays, so
	/// CheckUpdate disables the app.
	/// </summary>
	class UpdateData {
		public string message { get; set; }
		public string updateUrl { get; set; }
		public UpdateStatus status { get; set; } = UpdateStatus.expired;
	}

	public class ApplicationManager {
		public static readonly ApplicationManager Instance = new ApplicationManager();

		private const string InstDataKeyName = @"Software\PrilaRa\PostureMonitor"; // registry key name
		private const string InstDataValueName = "InstData"; // registry value
		private const string UpdateCheckUrl = "http://updates.example/app/update.json";
		/// <summary>
		/// Used only when the update check fails: before this moment a failed check does nothing,
		/// and from it on the failure is handled as expired.
		/// </summary>
		private readonly DateTime fallbackExpiry = new DateTime(2016, 1, 3);

		/// <summary>
		/// Static and only ever set to true in this class, so once the app is disabled it stays
		/// disabled for the rest of the process.
		/// </summary>
		private static bool disabled = false;
		private FadingPopupControl disabledPopup = null;

		public bool IsDisabled {
			get { return disabled; }
		}

		public void CheckInstall() {
			// Null means the value is missing from both registry hives or does not start with the
			// expected prefix.
			if (ReadInstData() == null) {
				disabled = true;
				MessageBox.Show("Posture Monitor is missing installation information. Please reinstall it.", "Posture Monitor", MessageBoxButton.OK, MessageBoxImage.Hand);
				ShowDisabledPopup();
			}
		}

		private void ShowDisabledPopup() {
			// The popup is created on first use and then reused, so repeated calls replace its
			// message instead of stacking popups.
			if (disabledPopup == null) {
				disabledPopup = new FadingPopupControl();
			}
			disabledPopup.ShowPopup("Posture Monitor is disabled. Please download and install the latest version.");
		}

		/// <summary>
		/// "interactive" tells whether the update check was triggered by user's action (-> give visible results),
		/// or done automatically at startup (-> show output only for important messages).
		/// </summary>
		public async void CheckUpdate(bool interactive) {
			// FetchUpdateData returns null for network errors, HTTP error responses and unparsable
			// JSON alike, so all of them take this branch.
			UpdateData response = await FetchUpdateData();
			if (response == null) {
				if (interactive)
					MessageBox.Show("Failed to retrieve update information.\nMake sure you are connected to the internet.", "Posture Monitor update check", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				// forced downgrade if the app is old for too long even after checkUrl becomes unavailable
				if (DateTime.Now < fallbackExpiry) return;
				// After the cutoff a failed check becomes expired with no message and no link, so
				// the plain OK dialog with the built-in expired text is shown and the app is
				// disabled.
				response = new UpdateData() { status = UpdateStatus.expired };
			}
			// A current version returns here before the disabling step below, so a current
			// response never sets disabled.
			if (response.status == UpdateStatus.current) {
				if (interactive)
					MessageBox.Show(response.message ?? "You already have the most recent version of Posture Monitor.", "Posture Monitor update check", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				return;
			}

			// only web addresses are opened as download links
			if (response.updateUrl != null && !IsWebUrl(response.updateUrl))
				response.updateUrl = null;

			// disable outdated or expired versions
			if (response.status != UpdateStatus.old)
				disabled = true;

			// Prepare message
			string message;
			// A message from the server overrides the built-in text. Example: status old, an https
			// link and no message gives the text that asks whether to download now.
			if (response.message != null)
				message = response.message;
			else if (response.status == UpdateStatus.old && response.updateUrl != null)
				message = "There is a new version of Posture Monitor available.\nWould you like to download it now?";
			else if (response.status == UpdateStatus.old)
				message = "There is a new version of Posture Monitor available.\nPlease download it from Posture Monitor web site.";
			else if (response.updateUrl != null)
				message = "This version of Posture Monitor is expired and can no longer be used.\nPlease download a current version.\nWould you like to do that now?";
			else
				message = "This version of Posture Monitor is expired and can no longer be used.\nPlease download a current version from Posture Monitor web site.";

			if (response.updateUrl != null) { // yes/no dialog with updateUrl link
				// Only http or https links reach this point, because IsWebUrl has already cleared
				// anything else.
				if (MessageBox.Show(message, "Posture Monitor update check", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					System.Diagnostics.Process.Start($"{response.updateUrl}?v={GetCurrentVersion()}&i={ReadInstData()}");
			} else { // simple message dialog
				MessageBox.Show(message, "Posture Monitor update check", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}

			// MessageBox.Show blocks, so the popup appears after the dialog closes. Because
			// disabled is static, an earlier CheckInstall failure also brings the popup up after
			// an old response.
			if (disabled)
				ShowDisabledPopup();
		}

		private static bool IsWebUrl(string url) {
			Uri uri;
			// UriKind.Absolute rejects relative paths, and the scheme check rejects values such as
			// file: or ftp: links.
			return Uri.TryCreate(url, UriKind.Absolute, out uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
		}

		private async Task<UpdateData> FetchUpdateData() {
			// When ReadInstData returns null, the interpolation inserts an empty string, so the i
			// parameter is sent empty.
			string fetchUrl = $"{UpdateCheckUrl}?v={GetCurrentVersion()}&i={ReadInstData()}";
			string updateJson = await GetHttpContent(fetchUrl, "application/json");
			if (updateJson == null)
				return null;
			try {
				// Parse errors are mapped to null so that the caller treats malformed JSON like a
				// failed fetch.
				return JsonConvert.DeserializeObject<UpdateData>(updateJson);
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// It is currently easier to extract the version from the assembly name itself than to imbed the version some other way
		/// </summary>
		public Version GetCurrentVersion() {
			return new Version(Assembly.GetExecutingAssembly().FullName.Split('=')[1].Split(',')[0]);
		}

		public static string ReadInstData() {
			// The machine-wide value wins, and the per-user hive is read only when that one is
			// absent.
			object instDataRaw = WindowsUtil.ReadValueFromRegistry(Registry.LocalMachine, InstDataKeyName, InstDataValueName);
			if (instDataRaw == null) {
				instDataRaw = WindowsUtil.ReadValueFromRegistry(Registry.CurrentUser, InstDataKeyName, InstDataValueName);
			}
			string instData = instDataRaw?.ToString();
			return instData?.StartsWith("pm") == true ? instData : null;
		}

		private async Task<string> GetHttpContent(string url, string contentType) {
			try {
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				// The user agent carries the version and installation identifier as well.
				request.UserAgent = $"PostureMonitor/{GetCurrentVersion()} ({ReadInstData()})";
				if (contentType != null)
					request.ContentType = contentType;
				// do the request
				using (var response = await request.GetResponseAsync()) {
					// read contents
					using (var reader = new StreamReader(response.GetResponseStream())) {
						return reader.ReadToEnd();
					}
				}
			} catch (Exception ex) {
				// HttpWebRequest throws for non-success status codes too, so every failure is
				// logged here and turned into null.
				Console.WriteLine($"Failed to open URL: \"{url}\"\n{ex.Message}");
				return null;
			}
		}
	}
}
