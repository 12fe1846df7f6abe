/*
 * Runs a daily timed shutdown from a WPF window that is hidden at construction unless
 * Settings.IsDebug is set. At startup, and whenever the user saves a new time, the stored time
 * goes to SystemHelper.Task, which later calls ComputerShutdowns on a timer thread. That call
 * starts a countdown on a background task, which updates the UI through the dispatcher. The
 * overtime button clears isCloseAction, which ends the loop within a second. The continuation then
 * shuts down or restores the settings panels, and resets both flags.
 */
using NLog;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Things.Power.Client
{
    /// <summary>
    /// SettingTimingMain.xaml 的交互逻辑
    /// </summary>
    public partial class SettingTimingMain : Window
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private bool isRunning = false;
        /// <summary>
        /// This flag is cleared only by closeOvertime_Click. The countdown loop and its
        /// continuation read it from other threads to choose between shutting down and cancelling.
        /// </summary>
        private bool isCloseAction = true;

        public SettingTimingMain()
        {
            InitializeComponent();

            Title += Settings.Version;
            if (Settings.IsDebug)
                Title += " debug";

            if (Settings.IsDev)
                Title += " 开发版";

            if (!Settings.IsDebug)
            {
                this.Visibility = Visibility.Hidden;
            }

            InitializeTime();
        }

        private void InitializeTime()
        {
            TimeSpan time = AccountHelper.TimingShutdown;
            btnAdd.Content = "修改定时";

            // SystemHelper.Task detaches the previous handler first, so calling this again
            // replaces the schedule instead of adding a second one.
            SystemHelper.Task(time, ComputerShutdowns);
        }

        private void ComputerShutdowns()
        {
            try
            {
                // A missing Second setting converts to 0, which ShowCloseMessage raises to 30.
                // Non-numeric text throws and is only logged, so no countdown appears.
                int second = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["Second"]);

                ShowCloseMessage(second);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }
        private void SettingTimingAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The picker parses its text. A parse failure is only logged, and the stored time
                // and timer stay as they were.
                AccountHelper.TimingShutdown = this.timePicker.TimeSpan;

                this.LoadData();
                this.InitializeTime();
            }
            catch (Exception exp)
            {
                log.Error(exp);
            }
        }

        private void SettingTiming_Loaded(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        private void LoadData()
        {
            TimeSpan time = AccountHelper.TimingShutdown;

            // The grid gets a single row, Id 1, showing the stored time as TimeSpan text such as
            // "18:30:00".
            var model = new System.Collections.Generic.List<TimingShutdownModel>()
            {
                new TimingShutdownModel{ Id = 1, Timeing = time.ToString() }
            };

            this.STGrid.ItemsSource = model;
        }

        public void ShowCloseMessage(int time)
        {
            try
            {
                // For example, 0 or a negative count becomes 30, so the label counts from 00:30
                // down to 00:01.
                time = time < 1 ? 30 : time;

                Task.Factory.StartNew(() =>
                {
                    DispatcherInvoke(() =>
                    {
                        this.settingTing.Visibility = Visibility.Hidden;
                        this.gridData.Visibility = Visibility.Hidden;
                        this.panelClose.Visibility = Visibility.Visible;
                    });
                    isRunning = true;

                    Action<string> setText = (text) =>
                    {
                        DispatcherInvoke(() =>
                        {
                            this.closeMessageText.Content = text;
                        });
                    };

                    for (int i = time; i > 0 && isCloseAction; i--)
                    {
                        // The mm\:ss format shows only minutes and seconds, e.g. i = 90 gives
                        // 01:30.
                        setText(string.Format("关机倒计时 {0}", TimeSpan.FromSeconds(i).ToString("mm\\:ss")));
                        Thread.Sleep(1000);
                    }
                }).ContinueWith(_ =>
                {
                    // ContinueWith runs once the countdown task ends, even if it threw. At this
                    // point isCloseAction still being true means the overtime button was not
                    // pressed.
                    if (isCloseAction)
                        closeAction_Click(null, null);
                    else
                        closeOvertime_Click(null, null);
                    isRunning = false;
                    // The flags are reset so that the next timer firing starts with shutdown as
                    // the default outcome.
                    isCloseAction = true;
                });
            }
            catch { }
        }

        private void closeOvertime_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is set before the UI change, so the running loop stops at its next
                // check. When called from the continuation, this just hides the window again.
                this.isCloseAction = false;
                DispatcherInvoke(() =>
                {
                    this.Visibility = Visibility.Hidden;
                    this.settingTing.Visibility = Visibility.Visible;
                    this.gridData.Visibility = Visibility.Visible;
                    this.panelClose.Visibility = Visibility.Hidden;
                });
            }
            catch { }
        }

        private void closeAction_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // In debug the window closes instead of the machine shutting down. Errors from
                // either path are swallowed.
                if (Settings.IsDebug)
                    DispatcherInvoke(Close);
                else
                    SystemHelper.Shutdown();
            }
            catch { }
        }

        private void DispatcherInvoke(Action action)
        {
            this.Dispatcher.Invoke(action);
        }
    }

    public class TimingShutdownModel
    {
        public int Id { get; set; }
        public string Timeing { get; set; }
    }
}
