/*
 * A modal dialog. ShowUserDialog fills in the prompt, the last face picture and the user list,
 * then blocks in ShowDialog and returns whatever the button handlers left in selectedUser. Select
 * links the pending face id to the chosen user. Create makes a new user with that face. Delete
 * removes a user and refreshes the list, and resets the last recognised user when that user was
 * the one deleted. Closing the dialog without a choice returns null.
 */
using System.Windows;

namespace PostureMonitor
{
    /// <summary>
    /// The dialog that links the face in view to a user, picked from the list or created.
    /// </summary>
    public partial class UserWindow : Window
    {
        private readonly UserManager userManager = UserManager.Instance;
        private readonly FaceRecognition faceRecognition = FaceRecognition.Instance;
        private int? faceId;
        private User selectedUser;

        public UserWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog and returns the chosen or created user; null when cancelled.
        /// </summary>
        public User ShowUserDialog(string prompt, int? faceId, bool forceNewUser)
        {
            this.faceId = faceId;
            PromptText.Text = prompt;
            FaceImage.Source = faceRecognition.LastFacePicture?.ToBitmapSource();
            UserList.ItemsSource = userManager.Users;
            // With forceNewUser the existing-user list is hidden, so creating a user or closing
            // the dialog are the only ways out.
            ExistingUserPanel.Visibility = forceNewUser ? Visibility.Collapsed : Visibility.Visible;
            // A new user needs the face to be recognised by.
            NewUserPanel.IsEnabled = faceId != null;
            ShowDialog();
            return selectedUser;
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selection the click does nothing and the dialog stays open.
            if (!(UserList.SelectedItem is User user)) return;
            if (faceId != null)
            {
                // Without a face id the chosen user is returned unchanged.
                userManager.AddFaceToUser(faceId.Value, user.Id, faceRecognition.LastFacePicture);
            }
            selectedUser = user;
            // Setting DialogResult closes the window and lets ShowDialog return.
            DialogResult = true;
        }

        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            string name = NameTextBox.Text.Trim();
            // The name is trimmed before checking, so a name of only spaces counts as empty.
            if (name == "")
            {
                MessageBox.Show(this, "Please enter a name.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (userManager.UserNameExists(name))
            {
                MessageBox.Show(this, $"A user named {name} already exists.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Uses faceId.Value, which needs a face id; the new-user panel is enabled only
                // when one was given.
                selectedUser = userManager.CreateUser(name, faceId.Value, faceRecognition.LastFacePicture);
                DialogResult = true;
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(UserList.SelectedItem is User user)) return;
            userManager.DeleteUser(user.Id);
            // The comparison is by reference, so the reset happens only when the list item is the
            // same object as the last recognised user.
            if (userManager.LastRecognizedUser == user)
            {
                userManager.ResetLastRecognizedUser();
            }
            // Reassigns the list from Users so that the deleted user disappears from it.
            UserList.ItemsSource = userManager.Users;
        }
    }
}
