/*
 * Hosts the main shell window, showing the current operator, model and line, a live clock, and
 * custom title-bar controls. After the window first renders it opens a modal login. A successful
 * login stores the result in App.LoginResult and either builds the MainViewModel or, on a later
 * re-login, makes the existing one re-apply its configuration. A cancelled or failed login sets a
 * flag so the window closes without asking for confirmation. Every close that goes ahead disposes
 * the view model and stops the clock timer.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Housing.Login;
using leak_test_project.ViewModels;

namespace leak_test_project
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ticks once per second on the UI thread to refresh the clock; it is stopped in
        /// DisposeResources.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Set when the window must close without the exit confirmation, such as a cancelled or
        /// failed login, so MainWindow_Closing skips its prompt.
        /// </summary>
        private bool _isClosingForcefully = false;

        public MainWindow()
        {
            InitializeComponent();

            StartClock();
            // No login has happened yet unless App.LoginResult was already set, so this normally
            // fills the labels with "---".
            DisplayLoginInfo();

            this.Closing += MainWindow_Closing;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            ShowLoginDialog();
        }

        private void ShowLoginDialog()
        {
            try
            {
                StartupLoginWindow loginWindow = new StartupLoginWindow
                {
                    Owner = this
                };

                // ShowDialog blocks until the login window closes; only an explicit true result
                // counts as a login, while false or null closes the whole application.
                if (loginWindow.ShowDialog() == true)
                {
                    App.LoginResult = loginWindow.Result;
                    DisplayLoginInfo();

                    // 최초 로그인 시 MainViewModel 생성, 재로그인 시 새 로그인 정보로 시험 공정 재구성
                    if (this.DataContext is MainViewModel mainViewModel)
                    {
                        // A MainViewModel already in DataContext means this is a re-login after
                        // logout, so it is reconfigured in place rather than replaced.
                        mainViewModel.HomeVM.ApplyConfig();
                    }
                    else
                    {
                        this.DataContext = new MainViewModel();
                    }
                }
                else
                {
                    _isClosingForcefully = true;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "로그인 로드 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                _isClosingForcefully = true;
                this.Close();
            }
        }

        private void DisplayLoginInfo()
        {
            if (App.LoginResult != null)
            {
                // Labels are filled from the stored login result so they match what the view
                // models use.
                txtOperatorInfo.Text = App.LoginResult.Operator;
                txtModelInfo.Text = App.LoginResult.Model;
                txtLineInfo.Text = App.LoginResult.LineNo;
            }
            else
            {
                txtOperatorInfo.Text = "---";
                txtModelInfo.Text = "---";
                txtLineInfo.Text = "---";
            }
        }

        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "로그아웃 하시겠습니까?", "로그아웃", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The login is cleared before the dialog opens, so if the user cancels, the labels
                // already read "---" while the window closes.
                App.LoginResult = null;
                DisplayLoginInfo();
                ShowLoginDialog();
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // A forced close has already been decided, so resources are released without
            // prompting.
            if (_isClosingForcefully)
            {
                DisposeResources();
                return;
            }

            MessageBoxResult result = MessageBox.Show(this, "프로그램을 종료하시겠습니까?", "종료 확인", MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            if (result == MessageBoxResult.No)
            {
                // Cancelling the event keeps the window and all its resources alive.
                e.Cancel = true;
            }
            else
            {
                DisposeResources();
            }
        }

        private void DisposeResources()
        {
            // Only a DataContext that implements IDisposable is disposed; a missing or other view
            // model is skipped.
            if (this.DataContext is IDisposable disposableVm)
            {
                disposableVm.Dispose();
            }
            // The null check covers a close that happens before the timer exists.
            _timer?.Stop();
        }

        private void StartClock()
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => UpdateDateTime();
            _timer.Start();
            // Drawn at once so the clock is not blank during the first second before the first
            // tick.
            UpdateDateTime();
        }

        private void UpdateDateTime()
        {
            // "ddd" gives the abbreviated day name in the current culture; it is inserted in
            // square brackets between the date and the 24-hour time.
            string dayOfWeek = DateTime.Now.ToString("ddd");
            txtCurrentDateTime.Text = DateTime.Now.ToString("yyyy-MM-dd [" + dayOfWeek + "] HH:mm:ss");
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
                // The icon text and tooltip are switched together with WindowState so the button
                // reflects the current state.
                txtMaximizeIcon.Text = "1";
                btnMaximize.ToolTip = "최대화";
            }
            else
            {
                this.WindowState = WindowState.Maximized;
                txtMaximizeIcon.Text = "2"; 
                btnMaximize.ToolTip = "창 모드";
            }
        }

        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // A double-click reuses the maximize handler so the icon and tooltip stay in step
                // with the window state.
                BtnMaximize_Click(sender, e);
            }
            else
            {
                // DragMove is only valid while the left button is down, which this handler
                // guarantees.
                this.DragMove();
            }
        }
    }
}
