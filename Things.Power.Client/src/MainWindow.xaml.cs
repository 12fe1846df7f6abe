/*
 * Runs a mostly hidden tray window that binds this computer to a user account and then shuts it
 * down after a visible countdown. A countdown can be started by a server command over UDP, by a
 * scheduled timer or by the user. The constructor builds the title and tray icon, calls Init,
 * reports shutdown times to the HTTP API when Windows ends the session, and schedules
 * ComputerShutdowns. Every countdown runs through ShowCloseMessage, which works with
 * closeOvertime_Click through the shared isRunning and isCloseAction flags and ends in either
 * closeAction_Click or closeOvertime_Click.
 */
using Microsoft.Win32;
using NLog;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Things.Power.Client
{
    public partial class MainWindow : Window
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created in AddNotifyIcon and disposed in OnClosed.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;

        /// <summary>
        /// True while a countdown is active. It is set in ShowCloseMessage and cleared in its
        /// continuation, and the UDP handler and OnClosing read it from other threads.
        /// </summary>
        bool isRunning;
        /// <summary>
        /// True means the running countdown ends in shutdown. closeOvertime_Click clears it, and it
        /// is set back to true after each countdown and on each server shutdown command.
        /// </summary>
        bool isCloseAction = true;
        public MainWindow()
        {
            InitializeComponent();

            // The finished title is also used for the tray tooltip and balloon, so AddNotifyIcon
            // must run after these suffixes are added.
            Title = Title + Settings.Version;
            if (Settings.IsDebug)
            {
                Title += " debug";
            }
            if (Settings.IsDev)
            {
                Title += " 开发版";
            }

            AddNotifyIcon();

            if (!Settings.IsDebug)
            {
                // Release builds start hidden, though Init makes the window visible again when no
                // account is bound.
                Visibility = System.Windows.Visibility.Hidden;
            }

            log.Info("程序启动了：");
            // Either shows the binding panel or starts the UDP client.
            Init();
            log.Info("初始化完成：");

            // 用户登出、系统关闭
            SystemEvents.SessionEnding += (s, e) =>
            {
                //系统关闭
                if (e.Reason == SessionEndReasons.SystemShutdown)
                {
                    AccountHelper.LastTime = DateTime.Now;
                    AccountHelper.PreEndTime = DateTime.Now;
                    // The run time is the session length, for example a start at 08:00 and a
                    // shutdown at 18:30 give 10:30. The current start time then becomes the
                    // previous one for the report.
                    AccountHelper.PreRunTime = DateTime.Now - AccountHelper.NowStartTime;
                    AccountHelper.PreStartTime = AccountHelper.NowStartTime;
                    //发起关机报告 
                    Task.Factory.StartNew(() =>
                    {
                        // post body
                        // 数据体
                        var p = new
                        {
                            id = Settings.Id,
                            uuid = AccountHelper.UUID,
                            preEndTime = AccountHelper.PreEndTime,
                            preRunTime = AccountHelper.PreRunTime,
                            preStartTime = AccountHelper.PreStartTime
                        };
                        // Posted on a background task so the SessionEnding handler returns at
                        // once; only the response Code is logged.
                        string body = HttpHelper.PostJson(Settings.ApiRoot + "/power/report-shutdowntime", p);
                        log.Info("/power/report-shutdowntime结果：" + ((dynamic)JsonConvert.DeserializeObject(body)).Code);
                    });
                }
            };

            #region 关机策略设置

            var time = AccountHelper.TimingShutdown;
            // ComputerShutdowns is handed to SystemHelper.Task together with the configured
            // timed-shutdown value; when called, it opens a 120-second countdown.
            SystemHelper.Task(time, ComputerShutdowns);

            #endregion
        }

        #region 关机策略设置#2021-09-22

        /// <summary>
        /// 关机策略设置
        /// </summary>
        public void ComputerShutdowns()
        {
            // A label that starts at 02:00.
            ShowCloseMessage(120);
        }

        #endregion

        #region 初始化

        /// <summary>
        /// 处理状态
        /// </summary>
        private void Init()
        {
            // No UDP client is started until an account is bound; after a successful bind
            // BindUserInfo_Click calls Init again on the UI thread.
            if (!Settings.IsLogin)
            {
                ShowPanel(panelBindAccount);
                Visibility = System.Windows.Visibility.Visible;
                return;
            }

            ShowPanel(panelInfo);
            lblInfoUserName.Content = string.Format("当前绑定账号: {0}", Settings.UserName);
            try
            {
                // If any of these UDP steps throws, the catch below switches to a local timed
                // countdown instead.
                UdpHelper.NewStart(Settings.UdpServerIp, Settings.UdpServerPort, Settings.UdpServerReplyPort);
                //设置全局设置
                UdpHelper.GetGlobalSetting(Settings.UdpServerIp, Settings.UdpServerPort, Settings.UdpServerReplyPort);

                //注册回调
                UdpHelper.RegisterHandler(data =>
                {
                    try
                    {
                        // Packets of five bytes or fewer are ignored. Byte 2 selects the command,
                        // and a heartbeat reply is recognised only when byte 2 matches no command,
                        // the packet is longer than 16 bytes and it starts with bytes 37 and 36.
                        if (data.Length > 4)
                        {
                            if (data[2] == PowerOperateCode.关机)
                            {
                                // A shutdown command re-arms shutdown even if overtime was chosen
                                // earlier.
                                isCloseAction = true;

                                if (!isRunning)
                                {
                                    // The countdown length in seconds is read by
                                    // SystemHelper.GetInt32 at offset 7. If a countdown is already
                                    // running, it keeps its time and only the window is shown
                                    // again.
                                    ShowCloseMessage(SystemHelper.GetInt32(data, 7));
                                }
                                else
                                {
                                    DispatcherInvoke(() => { Visibility = System.Windows.Visibility.Visible; });
                                }
                                // Each recognised command is answered with the success code.
                                UdpHelper.Reply(Settings.Id, PowerOperateCode.成功);
                            }
                            else if (data[2] == PowerOperateCode.加班)
                            {
                                // Server-side overtime uses the same path as the button. Clearing
                                // isCloseAction stops a running countdown within a second and
                                // sends its continuation down the overtime branch.
                                closeOvertime_Click(null, null);
                                UdpHelper.Reply(Settings.Id, PowerOperateCode.成功);
                            }
                            else if (data[2] == PowerOperateCode.查询状态)
                            {
                                log.Info("查询状态收到服务器反馈！         " + DateTime.Now);
                                UdpHelper.Reply(Settings.Id, PowerOperateCode.成功);
                            }
                            else if (data.Length > 16 && data[0] == 37 && data[1] == 36)
                            {
                                //心跳回复
                                UdpHelper.SetHeartbeat(data);
                                //更新时间
                                UdpHelper.UpdateTime = DateTime.Now;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing packet is logged here, so the exception does not leave the
                        // handler.
                        log.Error(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                // The fallback countdown uses AccountHelper.ShutdownCount seconds, not the fixed
                // 120 of ComputerShutdowns.
                log.Error(ex);
                //绑定失败，启用本地计时关机
                SystemHelper.Task(AccountHelper.TimingShutdown, ComputerShutdownsCountDown);
            }
        }

        private void ComputerShutdownsCountDown()
        {
            try
            {
                // A ShutdownCount below 1 becomes 30 seconds inside ShowCloseMessage.
                ShowCloseMessage(AccountHelper.ShutdownCount);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// NotifyIcon 事件绑定
        /// </summary>
        private void AddNotifyIcon()
        {
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.BalloonTipText = Title;
            // The balloon is requested before any icon is assigned or the icon is made visible.
            notifyIcon.ShowBalloonTip(2000);
            notifyIcon.Text = Title;

            // Three times, one minute apart, the icon is reloaded from the window's Icon resource
            // and made visible. The window's Icon is a WPF property, so this work is marshalled to
            // the UI thread.
            Task.Factory.StartNew(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    DispatcherInvoke(() =>
                    {
                        Uri iconUri = new Uri(Icon.ToString());

                        notifyIcon.Icon = new System.Drawing.Icon(Application.GetResourceStream(iconUri).Stream);
                        notifyIcon.Visible = true;
                    });
                    System.Threading.Thread.Sleep(60000);
                }
            });

            notifyIcon.Click += NotifyIcon_Click;
        }

        /// <summary>
        /// 托盘图标点击触发
        /// </summary>
        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            if (Settings.IsLogin)
            {
                // Clicking only toggles the window once an account is bound; before that the
                // binding panel stays as it is.
                Visibility = Visibility == System.Windows.Visibility.Hidden ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            }
        }

        #endregion

        #region 切换界面

        /// <summary>
        /// 显示关闭确认界面
        /// </summary>
        /// <param name="time"></param>
        public void ShowCloseMessage(int time)
        {
            try
            {
                // Any value below 1 becomes 30, so both 0 and -5 give a 30-second countdown.
                time = time < 1 ? 30 : time;
                // One countdown at a time: a second one would outlive the first one's reset of
                // isCloseAction and shut down after the user chose overtime.
                if (isRunning) return;
                isRunning = true;
                // The countdown runs on a background task so the UI thread stays responsive, and
                // every UI change goes through DispatcherInvoke.
                Task.Factory.StartNew(() =>
                {
                    DispatcherInvoke(() =>
                    {
                        Visibility = System.Windows.Visibility.Visible;
                        ShowPanel(panelClose);
                    });

                    Action<string> setText = (text) =>
                    {
                        DispatcherInvoke(() =>
                        {
                            closeMessageText.Content = text;
                        });
                    };

                    // isCloseAction is checked once per second. For example, time = 90 shows 01:30
                    // down to 00:01 over about 90 seconds. Only minutes and seconds are displayed,
                    // so 3661 seconds shows as 01:01.
                    for (int i = time; i > 0 && isCloseAction; i--)
                    {
                        setText.Invoke(string.Format("关机倒计时 {0}", TimeSpan.FromSeconds(i).ToString("mm\\:ss")));
                        System.Threading.Thread.Sleep(1000);
                    }
                }).ContinueWith(_ =>
                {
                    // Runs after the loop ends, whether it counted down to zero or overtime
                    // cleared the flag.
                    if (isCloseAction)
                    {
                        closeAction_Click(null, null);
                    }
                    else
                    {
                        closeOvertime_Click(null, null);
                    }

                    // The flags are reset only after the final action, so a new countdown can
                    // start from here and defaults to shutdown.
                    isRunning = false;
                    isCloseAction = true;
                });
            }
            catch { }
        }

        #endregion

        #region Action

        private void closeAction_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Debug builds report the shutdown times and close the window instead of shutting
                // down. Close is dispatched because this method is also called from the
                // countdown's background continuation.
                if (Settings.IsDebug)
                {
                    HttpHelper.PostJson(Settings.ApiRoot + "/power/report-shutdowntime", new { id = Settings.Id, uuid = AccountHelper.UUID, preEndTime = AccountHelper.PreEndTime, preRunTime = AccountHelper.PreRunTime, preStartTime = AccountHelper.PreStartTime });
                    DispatcherInvoke(() =>
                    {
                        Close();
                    });
                }
                else
                {
                    SystemHelper.Shutdown();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private void closeOvertime_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Cleared first, so a running countdown loop stops at its next check.
                isCloseAction = false;

                // Tells the server that this device is now in overtime.
                UdpHelper.Write(Settings.Id, PowerOperateCode.加班);
                DispatcherInvoke(() =>
                {
                    Visibility = System.Windows.Visibility.Hidden;
                    ShowPanel(panelInfo);
                });
            }
            catch { }
        }

        /// <summary>
        /// 绑定账号
        /// </summary>
        private void BindUserInfo_Click(object sender, RoutedEventArgs e)
        {
            string username = txtUserName.Text.Trim();
            string name = txtName.Text.Trim();
            // Only the account and the password are required; the name and device code may be
            // empty.
            if (String.IsNullOrEmpty(username))
            {
                ShowError("请输入账号");
                txtUserName.Focus();
                return;
            }
            string password = txtPassword.Password.Trim();
            if (String.IsNullOrEmpty(password))
            {
                ShowError("请输入密码");
                txtPassword.Focus();
                return;
            }
            string deviceCode = txtDeviceCode.Text.Trim();
            Button btn = (Button)sender;
            btn.Content = "账号绑定中...";
            // The button stays disabled until the request task and its continuation finish.
            btn.IsEnabled = false;
            // The version string is built on the UI thread before the task starts.
            string versionName = Settings.Version.ToString();
            Task.Factory.StartNew(() =>
            {
                string body = HttpHelper.PostJson(Settings.ApiRoot + "/power/computer-bind"
                    , new
                    {
                        userName = username
                        ,
                        password
                        ,
                        uuid = SystemHelper.UUID
                        ,
                        deviceCode
                        ,
                        versionName = versionName
                        ,
                        type = 1,
                        name = name
                    });

                if (String.IsNullOrEmpty(body))
                {
                    // An empty response counts as a server error; the button is still restored by
                    // the continuation below.
                    DispatcherInvoke(() => { ShowError("服务器错误"); });
                    return;
                }
                try
                {
                    dynamic data = JsonConvert.DeserializeObject(body);
                    // A non-zero Code shows the server's Message and stores nothing.
                    if (data.Code != 0)
                    {
                        DispatcherInvoke(() => { ShowError((string)data.Message); });
                        return;
                    }

                    // The returned id and name are stored, and Init is re-run on the UI thread to
                    // switch to the info panel and start the UDP client.
                    Settings.Id = (int)data.Data.Id;
                    Settings.UserName = (string)data.Data.Name;
                    DispatcherInvoke(Init);

                }
                catch (Exception ex)
                {
                    // Parse failures are logged with the raw body, and the user sees no message.
                    log.Error("绑定账号异常: {0}", body);
                    log.Error(ex);
                }
            }).ContinueWith(_ =>
            {
                // ContinueWith runs after success, early returns and logged failures alike, so the
                // button is always restored.
                DispatcherInvoke(() =>
                {
                    btn.Content = "绑 定";
                    btn.IsEnabled = true;
                });
            });
        }

        /// <summary>
        /// 更新账号信息
        /// </summary>
        private void updateBindUserName_Click(object sender, RoutedEventArgs e)
        {
            // Only the input fields are cleared; the stored binding stays in place until the next
            // successful bind.
            txtUserName.Text = txtPassword.Password = txtName.Text = txtDeviceCode.Text = "";

            ShowPanel(panelBindAccount);
        }

        #endregion

        #region 处理事件
        /// <summary>
        /// 显示指定界面 
        /// </summary>
        private void ShowPanel(StackPanel panel)
        {
            panelBindAccount.Visibility = System.Windows.Visibility.Hidden;
            panelInfo.Visibility = System.Windows.Visibility.Hidden;
            panelClose.Visibility = System.Windows.Visibility.Hidden;
            // Exactly one of the three panels is visible after this call.
            panel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// 窗口关闭事件 隐藏窗体 限制操作
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            if (Settings.IsDebug)
            {
                return;
            }

            // Outside debug builds every close request is cancelled, so the window can only be
            // hidden.
            e.Cancel = true;

            if (!Settings.IsLogin)
            {
                ShowError("请绑定账号");
                return;
            }

            // During a countdown the window stays visible, and only the buttons of the close panel
            // end it early.
            if (!isRunning)
            {
                this.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// 窗口关闭事彻底关闭程序
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            notifyIcon.Visible = false;
            // The tray icon is hidden before it is disposed, then the UDP client is closed.
            notifyIcon.Dispose();

            UdpHelper.Close();

            base.OnClosed(e);
        }

        private void DispatcherInvoke(Action action)
        {
            // Dispatcher.Invoke is synchronous, so a background caller waits until the UI thread
            // has run the action.
            this.Dispatcher.Invoke(action);
        }

        public void ShowError(string msg)
        {
            MessageBox.Show(msg, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion

        #region 一键关闭
        /// <summary>
        /// 一键关闭
        /// </summary>
        private void oneClose_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the user confirms with OK.
            var result = MessageBox.Show("确定要一键关闭吗？", "操作提示", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        #region 2021-12-07优化一键关闭逻辑

                        // The server is asked whether this device is in overtime before anything
                        // is shut down.
                        dynamic deviceInfo = JsonConvert.DeserializeObject(HttpHelper.Get(Settings.ApiRoot + "/power/devices-client/" + Settings.Id));
                        //判断是否加班中
                        if (deviceInfo.Data != null && deviceInfo.Data.IsOvertime == true)
                        {
                            //提示是否继续？
                            DispatcherInvoke(() =>
                            {
                                // The question is shown on the UI thread because it is a message
                                // box, and answering No abandons the one-click close.
                                if (MessageBox.Show("当前正处于加班状态，是否继续？", "操作提示", MessageBoxButton.YesNo) == MessageBoxResult.No)
                                {
                                    return;
                                }

                                // Answering Yes sends the one-button request to the server, and no
                                // local countdown is started in this branch.
                                HttpHelper.Get(Settings.ApiRoot + "/devicemanage/onebutton-device-client/" + Settings.Id);
                            });
                        }
                        else
                        {
                            //未加班，即一键关闭
                            ShowCloseMessage(AccountHelper.ShutdownCount);
                        }

                        #endregion
                    }
                    catch
                    {
                        // Any failure in the request or in parsing falls back to a local countdown
                        // of ShutdownCount seconds.
                        ShowCloseMessage(AccountHelper.ShutdownCount);
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// 设置定时关机
        /// </summary>
        private void SettingTimingShutdown_Click(object sender, RoutedEventArgs e)
        {
            SettingTimingMain page = new SettingTimingMain();
            // The settings window is modal, so this window waits until it closes.
            page.ShowDialog();
        }

        #endregion
    }
}
