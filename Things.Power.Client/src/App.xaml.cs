/*
 * After base startup, records the machine's boot time, registers the client to run at logon, then
 * checks for updates, in that order.
 */
using System;
using System.Windows;

namespace Things.Power.Client
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        #region 程序启动
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 开机时间 = 当前时间 - 系统已运行毫秒数
            AccountHelper.NowStartTime = DateTime.Now.AddMilliseconds(-Environment.TickCount);
            AccountHelper.RegStartup();
            UpdateService.CheckUpdate();
        }
        #endregion
    }
}
