/*
 * Runs the startup login dialog. It requires nine entries: maker, model, two variants, operator
 * ID, password, line, lot and jig. It checks the ID and password through LoginAccountRepository
 * unless Database.ini turns on offline preview, and on success exposes the entries in Result and
 * closes with DialogResult true. Each text box shows a popup of its recent values from a
 * LoginHistoryStore loaded once in the constructor, and picking one fills the box and moves focus
 * to the next field. At most one popup is open at a time, tracked in _openHistoryPopup, and
 * history is written only after an accepted login, without the password.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Housing.Services;

namespace Housing.Login
{
    /// <summary>
    /// Every field except Password arrives trimmed; an instance not filled by a login keeps all
    /// fields empty.
    /// </summary>
    public sealed class StartupLoginWindowResult
    {
        public string Maker { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Variant1 { get; set; } = string.Empty;
        public string Variant2 { get; set; } = string.Empty;
        public string Operator { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string LineNo { get; set; } = string.Empty;
        public string LotNo { get; set; } = string.Empty;
        public string JigNo { get; set; } = string.Empty;
    }

    public partial class StartupLoginWindow : Window
    {
        private const string OperatorHistoryFieldName = "Operator";
        /// <summary>
        /// Operator ID that history never keeps: it is purged at startup and removed instead of
        /// remembered at login.
        /// </summary>
        private const string SuppressedOperatorHistoryValue = "su";

        private readonly LoginHistoryStore _loginHistoryStore;
        /// <summary>
        /// Each new menu closes the one held here first, so at most one popup is open; null when
        /// none is.
        /// </summary>
        private Popup? _openHistoryPopup;

        public StartupLoginWindowResult Result { get; private set; } = new StartupLoginWindowResult();

        public StartupLoginWindow()
        {
            // History is loaded and purged before InitializeComponent, and handlers are attached
            // after it, since the named controls exist only once it has run.
            _loginHistoryStore = LoginHistoryStore.Load(GetLoginHistoryPath());
            RemoveSuppressedOperatorHistory();
            InitializeComponent();
            AttachLoginHistoryMenus();
            // These two controls have no menu and popups stay open on outside clicks, so focus
            // reaching them closes the menu left by the previous field.
            PasswordBox.GotKeyboardFocus += (s, ev) => CloseHistoryPopup();
            LoginButton.GotKeyboardFocus += (s, ev) => CloseHistoryPopup();
            OperatorTextBox.Focus();
        }

        private async void LogInButton_Click(object sender, RoutedEventArgs e)
        {
            CloseHistoryPopup();
            StartupLoginWindowResult loginResult;
            if (!TryReadRequiredFields(out loginResult))
            {
                return;
            }

            // Disabled across the await so a second click cannot start a parallel check; finally
            // re-enables it on every path.
            if (sender is Button button)
            {
                button.IsEnabled = false;
            }

            try
            {
                // Database.ini is read through LoginSettings' cache on each click, so an edit
                // between clicks takes effect. Offline preview accepts the entries without any
                // database check.
                var loginSettings = LoginSettings.Load(GetDatabaseIniPath());
                if (loginSettings.OfflinePreview)
                {
                    Result = loginResult;
                    SaveLoginHistory(loginResult);
                    DialogResult = true;
                    Close();
                    return;
                }

                var repository = new LoginAccountRepository(DatabaseSettings.Load(GetDatabaseIniPath()), loginSettings);
                var exists = await repository.ExistsAsync(loginResult.Operator, loginResult.Password);
                // A rejection keeps the window open and clears only the password for the retry.
                if (!exists)
                {
                    MessageBox.Show(this, "DB에 등록된 ID/PW가 아닙니다.", "Login", MessageBoxButton.OK, MessageBoxImage.Error);
                    PasswordBox.Clear();
                    PasswordBox.Focus();
                    return;
                }

                Result = loginResult;
                SaveLoginHistory(loginResult);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Reached when the check throws, such as a connection or query error rethrown by
                // ExistsAsync, so it is shown apart from a rejected ID or password.
                MessageBox.Show(this, $"로그인 DB 확인 실패: {ex.Message}", "Login", MessageBoxButton.OK, MessageBoxImage.Error);
                OperatorTextBox.Focus();
                OperatorTextBox.SelectAll();
            }
            finally
            {
                if (sender is Button enabledButton)
                {
                    enabledButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The || chain reads fields in on-screen order and stops at the first empty one, so one
        /// warning appears and that box gets focus; the empty result assigned first only fills the
        /// out parameter on failure.
        /// </summary>
        private bool TryReadRequiredFields(out StartupLoginWindowResult result)
        {
            result = new StartupLoginWindowResult();

            if (!TryReadTextBox(MakerTextBox, "Maker", out string maker) ||
                !TryReadTextBox(ModelTextBox, "Model", out string model) ||
                !TryReadTextBox(Variant1TextBox, "Variant 1", out string variant1) ||
                !TryReadTextBox(Variant2TextBox, "Variant 2", out string variant2) ||
                !TryReadTextBox(OperatorTextBox, "ID", out string operatorId) ||
                !TryReadPasswordBox(PasswordBox, "PW", out string password) ||
                !TryReadTextBox(LineNoTextBox, "Line", out string lineNo) ||
                !TryReadTextBox(LotNoTextBox, "Lot No", out string lotNo) ||
                !TryReadTextBox(JigNoTextBox, "Jig No", out string jigNo))
            {
                return false;
            }

            result = new StartupLoginWindowResult
            {
                Maker = maker,
                Model = model,
                Variant1 = variant1,
                Variant2 = variant2,
                Operator = operatorId,
                Password = password,
                LineNo = lineNo,
                LotNo = lotNo,
                JigNo = jigNo
            };
            return true;
        }

        /// <summary>
        /// Picking a value moves focus along Maker, Model, Variant 1, Variant 2, ID, PW and along
        /// Line, Lot, Jig, login button; the keys must match those in SaveLoginHistory, not the
        /// labels in the validation warnings.
        /// </summary>
        private void AttachLoginHistoryMenus()
        {
            AttachHistoryMenu(MakerTextBox, "Maker", ModelTextBox);
            AttachHistoryMenu(ModelTextBox, "Model", Variant1TextBox);
            AttachHistoryMenu(Variant1TextBox, "Variant1", Variant2TextBox);
            AttachHistoryMenu(Variant2TextBox, "Variant2", OperatorTextBox);
            AttachHistoryMenu(OperatorTextBox, OperatorHistoryFieldName, PasswordBox);
            AttachHistoryMenu(LineNoTextBox, "LineNo", LotNoTextBox);
            AttachHistoryMenu(LotNoTextBox, "LotNo", JigNoTextBox);
            AttachHistoryMenu(JigNoTextBox, "JigNo", LoginButton);
        }

        private void AttachHistoryMenu(TextBox textBox, string fieldName, Control nextFocusControl)
        {
            textBox.GotKeyboardFocus += (s, ev) => ShowHistoryMenu(textBox, fieldName, nextFocusControl);
            // A click on a box that already has focus raises no GotKeyboardFocus, so the menu is
            // reopened here; an unfocused box is left to the focus handler so the menu is not
            // built twice.
            textBox.PreviewMouseLeftButtonDown += (s, ev) =>
            {
                if (textBox.IsKeyboardFocusWithin)
                {
                    ShowHistoryMenu(textBox, fieldName, nextFocusControl);
                }
            };
        }

        private void ShowHistoryMenu(TextBox textBox, string fieldName, Control nextFocusControl)
        {
            var values = _loginHistoryStore.GetValues(fieldName);
            // With no history, any popup from the previous field is still closed so it does not
            // linger under the wrong box.
            if (values.Count == 0)
            {
                CloseHistoryPopup();
                return;
            }

            CloseHistoryPopup();

            // At least 160 wide: a 120-wide box gets a 160-wide menu, a 240-wide box a 240-wide
            // one.
            double width = Math.Max(160, textBox.ActualWidth);
            var menuPanel = new StackPanel();
            // Focusable false leaves keyboard focus in the text box so typing continues while the
            // list is shown; StaysOpen means closing is left to CloseHistoryPopup.
            var popup = new Popup
            {
                PlacementTarget = textBox,
                Placement = PlacementMode.Bottom,
                HorizontalOffset = 0,
                StaysOpen = true,
                AllowsTransparency = true,
                Focusable = false
            };

            foreach (var value in values)
            {
                var item = new Button
                {
                    Content = value,
                    MinWidth = width,
                    Padding = new Thickness(10, 6, 10, 6),
                    BorderThickness = new Thickness(0),
                    Background = textBox.Background,
                    Foreground = textBox.Foreground,
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };

                item.Click += (s, ev) =>
                {
                    textBox.Text = value;
                    textBox.CaretIndex = textBox.Text.Length;
                    CloseHistoryPopup();
                    FocusControl(nextFocusControl);
                };

                menuPanel.Children.Add(item);
            }

            popup.Child = new Border
            {
                Width = width,
                MaxHeight = 180,
                Background = textBox.Background,
                BorderBrush = textBox.BorderBrush,
                BorderThickness = new Thickness(1),
                Child = new ScrollViewer
                {
                    MaxHeight = 180,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = menuPanel
                }
            };

            _openHistoryPopup = popup;
            popup.IsOpen = true;
        }

        private void CloseHistoryPopup()
        {
            if (_openHistoryPopup != null)
            {
                _openHistoryPopup.IsOpen = false;
                _openHistoryPopup = null;
            }
        }

        private void FocusControl(Control control)
        {
            // Deferred at Input priority so the focus moves after the item's click has been
            // handled, not inside it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                control.Focus();
                if (control is TextBox textBox)
                {
                    textBox.CaretIndex = textBox.Text.Length;
                }
                else if (control is PasswordBox passwordBox)
                {
                    passwordBox.Focus();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// The password is never recorded; all fields are written in one Save after the in-memory
        /// updates.
        /// </summary>
        private void SaveLoginHistory(StartupLoginWindowResult result)
        {
            _loginHistoryStore.Remember("Maker", result.Maker);
            _loginHistoryStore.Remember("Model", result.Model);
            _loginHistoryStore.Remember("Variant1", result.Variant1);
            _loginHistoryStore.Remember("Variant2", result.Variant2);
            RememberOperatorHistory(result.Operator);
            _loginHistoryStore.Remember("LineNo", result.LineNo);
            _loginHistoryStore.Remember("LotNo", result.LotNo);
            _loginHistoryStore.Remember("JigNo", result.JigNo);
            _loginHistoryStore.Save();
        }

        private void RememberOperatorHistory(string operatorId)
        {
            // Trimmed and ignoring case, so " SU " is also removed rather than remembered.
            if (IsSuppressedOperatorHistoryValue(operatorId))
            {
                _loginHistoryStore.Forget(OperatorHistoryFieldName, operatorId);
                return;
            }

            _loginHistoryStore.Remember(OperatorHistoryFieldName, operatorId);
        }

        private void RemoveSuppressedOperatorHistory()
        {
            try
            {
                // Rewrites the file only when an entry was removed; failures are swallowed so a
                // history problem does not stop the window opening.
                if (_loginHistoryStore.Forget(OperatorHistoryFieldName, SuppressedOperatorHistoryValue))
                {
                    _loginHistoryStore.Save();
                }
            }
            catch
            {
            }
        }

        private static bool IsSuppressedOperatorHistoryValue(string value)
        {
            return string.Equals(value.Trim(), SuppressedOperatorHistoryValue, StringComparison.OrdinalIgnoreCase);
        }

        private bool TryReadTextBox(TextBox textBox, string fieldName, out string value)
        {
            value = textBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            MessageBox.Show(this, $"{fieldName}을(를) 입력하세요.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
            textBox.Focus();
            textBox.SelectAll();
            return false;
        }

        private bool TryReadPasswordBox(PasswordBox passwordBox, string fieldName, out string value)
        {
            // Not trimmed, unlike the text fields: surrounding spaces reach the check, though a
            // whitespace-only password is rejected.
            value = passwordBox.Password;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            MessageBox.Show(this, $"{fieldName}을(를) 입력하세요.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
            passwordBox.Focus();
            passwordBox.SelectAll();
            return false;
        }

        private static string GetDatabaseIniPath()
        {
            // Both LoginSettings and DatabaseSettings read this file next to the executable, each
            // taking only its own keys.
            return Path.Combine(AppContext.BaseDirectory, "Database.ini");
        }

        private static string GetLoginHistoryPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Housing", "LoginHistory.xml");
        }
    }
}
