/*
 * Starts a background task that runs forever. Every 30 seconds it checks whether a process named
 * Things.Power.Client.Update is running and, if none is, launches the program at
 * Settings.UpdateLocation. Failures to launch it are ignored.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Things.Power.Client
{
    public class UpdateService
    {
        public static void CheckUpdate()
        {
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    try
                    {
                        if (Process.GetProcessesByName("Things.Power.Client.Update").Any() == false)
                        {
                            new Process { StartInfo = { FileName = Settings.UpdateLocation } }.Start();
                        }
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        // The wait sits in finally, so a failed check or launch still waits before
                        // the next try.
                        Thread.Sleep(30000);
                    }
                }
            });
        }
    }
}
