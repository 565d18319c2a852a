/*
 * Runs the proxy's main window and its notification-area icons. Construction first blocks until a
 * WMI query for Bluetooth returns at least one result, showing a one-time tray balloon while it
 * waits and a second one once Bluetooth appears. Only then is the BLEControlServer created and
 * bound as data context, and the application tray icon with Restore and Exit shown. Minimising
 * hides the window and the visibility handler shows the tray icon, while Restore reverses that;
 * closing the window or choosing Exit ends the whole process. A static device event refreshes the
 * list of connected names on the UI thread.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;

// system tray icon and its context menu
using System.Windows.Forms;

namespace BLEProxyServer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Created only after Bluetooth is detected; it stays null otherwise, which leaves the
        /// window with no data context.
        /// </summary>
        private BLEControlServer m_BLEControlServer = null;
        private NotifyIcon       m_ApplicationNotifyIcon = null;
        /// <summary>
        /// Icon shown while waiting for Bluetooth; if it is non-null after the wait, the
        /// constructor knows Bluetooth was missing at start.
        /// </summary>
        private NotifyIcon       m_BluetoothNotifyIcon = null;
        private NotifyIcon       m_BluetoothOnNotifyIcon = null;
        private ContextMenu      m_ApplicationContextMenu = null;
        /// <summary>
        /// Last non-minimised window state, reapplied by the Restore menu item.
        /// </summary>
        private WindowState      m_storedWindowState = WindowState.Normal;

        /// <summary>
        /// Static, so the waiting balloon is created at most once per process, however many times
        /// the polling loop repeats.
        /// </summary>
        private static bool m_ShowBluetoothNotificationOnce = false;

        private static readonly ILog log = LogManager.GetLogger
                           (MethodBase.GetCurrentMethod().DeclaringType);

        public MainWindow()
        {
            InitializeComponent();
            // Blocks here until Bluetooth is found or the query throws; on a throw, the window
            // still appears but nothing below runs.
            if(CheckIfBluetoothIsON() == true)
            {
                // True only when the waiting icon was created during the check, so the
                // Bluetooth-on balloon is shown only after such a wait and not when Bluetooth was
                // present from the start.
                if (m_BluetoothNotifyIcon != null)
                {
                    InitialiseBluetoothOnNotifyIcon();
                }
                InitialiseBLEControlServer();
                InitialiseApplicationNotifyIcon();
            }
        }
        /// <summary>
        /// Disposing removes the icon from the notification area. The click, balloon click and
        /// balloon close handlers all route here, so one icon may be passed in more than once.
        /// </summary>
        private void ClearBluetoothNotification(NotifyIcon icon)
        {
            try
            {
                if (icon != null)
                {
                    icon.Dispose();
                    icon = null;
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in " +
                         "ClearBluetoothNotification, Exception Details {0} ",
                            ex.Message.ToString()));
            }
        }
        private bool CheckIfBluetoothIsON()
        {
            bool hasBluetooth = false;
            try
            {
                // Re-runs the query on the calling thread with no delay between attempts until it
                // returns a result, so the constructor, and with it the window, stays blocked for
                // that whole time.
                while (new ManagementObjectSearcher
                  (new SelectQuery(Utility.BLUETOOTH_SELECT_QUERY))
                                .Get().Count == 0)
                {
                    if (m_ShowBluetoothNotificationOnce != true)
                    {
                        InitialiseBluetoothNotifyIcon();
                    }
                    m_ShowBluetoothNotificationOnce = true;
                }
                // Reached only once the query has returned at least one result.
                hasBluetooth = true;
            }
            catch (Exception ex)
            {
                // A query failure is reported as no Bluetooth, so the constructor skips server and
                // tray setup.
                hasBluetooth = false;
                log.Error(string.Format("Exception Occured in CheckIfBluetoothIsON, " +
                         "Exception Details {0} ",
                         ex.Message.ToString()));
            }
            return hasBluetooth;
        }
        private void InitialiseBLEControlServer()
        {
            try
            {
                txtInfo.Text              = Utility.WINDOW_DESCRIPTION;
                m_BLEControlServer        = new BLEControlServer();
                DataContext               = m_BLEControlServer.ViewModel;
                // Static event, so this handler runs for changes raised by any BLEDevice; the
                // handler marshals to the UI thread itself.
                BLEDevice.EConnectedManikinName += HandleConnectedManikinNames;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in InitialiseBLEControlServer, " +
                          "Exception Details {0} ",
                          ex.Message.ToString()));
            }
        }
        private void InitialiseApplicationNotifyIcon()
        {
            try
            {
                m_ApplicationNotifyIcon         = new NotifyIcon();
                // Sets the process working directory to the executable's folder, so a relative
                // ICON_NAME is found there rather than in the folder the program was started from.
                // This changes the current directory for the whole process.
                Directory.SetCurrentDirectory(Path.GetDirectoryName
                              (Assembly.GetExecutingAssembly().Location));
                m_ApplicationNotifyIcon.Icon    = new Icon(Utility.ICON_NAME);
                m_ApplicationNotifyIcon.Visible = true;
                m_ApplicationContextMenu = new ContextMenu();
                // Add returns the new MenuItem, so its Click handler is attached directly; Restore
                // is the first item and Exit the second.
                m_ApplicationContextMenu.MenuItems.Add(Utility.RESTORE).Click +=
                   new EventHandler(OnRestoreClick);
                m_ApplicationContextMenu.MenuItems.Add(Utility.EXIT).Click +=
                   new EventHandler(OnExitClick);
                m_ApplicationNotifyIcon.ContextMenu = m_ApplicationContextMenu;
                m_ApplicationNotifyIcon.Text    = Utility.NOTIFY_TEXT;
                m_ApplicationNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                m_ApplicationNotifyIcon.BalloonTipTitle = Utility.BALLOON_TIP_TITLE;
                m_ApplicationNotifyIcon.BalloonTipText = Utility.BALLOON_TIP_TEXT;
                m_ApplicationNotifyIcon.ShowBalloonTip(Utility.BALLOON_TIP_TIMEOUT);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in InitialiseApplicationNotifyIcon, " +
                          "Exception Details {0} ",
                          ex.Message.ToString()));
            }
        }
        private void InitialiseBluetoothNotifyIcon()
        {
            try
            {
                m_BluetoothNotifyIcon = new NotifyIcon();
                Directory.SetCurrentDirectory(Path.GetDirectoryName
                       (Assembly.GetExecutingAssembly().Location));
                m_BluetoothNotifyIcon.Icon    = new Icon(Utility.ICON_NAME);
                m_BluetoothNotifyIcon.Visible = true;
                m_BluetoothNotifyIcon.Text = Utility.BLUETOOTH_NOTIFY_TEXT;
                // Clicking the balloon, clicking the icon or the balloon closing each dispose this
                // icon, so the notice goes away after any of them.
                m_BluetoothNotifyIcon.BalloonTipClicked
                             += BluetoothNotifyIcon_BalloonTipClicked;
                m_BluetoothNotifyIcon.Click +=
                             new EventHandler(BluetoothNotifyIcon_Click);
                m_BluetoothNotifyIcon.BalloonTipClosed
                             += BluetoothNotifyIcon_BalloonTipClosed;
                m_BluetoothNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                m_BluetoothNotifyIcon.BalloonTipTitle = Utility.BLUETOOTH_BALLOON_TIP_TITLE;
                m_BluetoothNotifyIcon.BalloonTipText = Utility.BLUETOOTH_BALLOON_TIP_TEXT;
                m_BluetoothNotifyIcon.ShowBalloonTip(Utility.BALLOON_TIP_TIMEOUT);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in " +
                          "InitialiseBluetoothNotifyIcon, Exception Details {0} ",
                          ex.Message.ToString()));
            }
        }
        private void BluetoothNotifyIcon_BalloonTipClicked
        (object sender, EventArgs e)
        {
            ClearBluetoothNotification(m_BluetoothNotifyIcon);
        }
        private void BluetoothNotifyIcon_Click(object sender, EventArgs e)
        {
            ClearBluetoothNotification(m_BluetoothNotifyIcon);
        }
        private void InitialiseBluetoothOnNotifyIcon()
        {
            try
            {
                m_BluetoothOnNotifyIcon = new NotifyIcon();
                Directory.SetCurrentDirectory(Path.GetDirectoryName
                      (Assembly.GetExecutingAssembly().Location));
                m_BluetoothOnNotifyIcon.Icon    = new Icon(Utility.ICON_NAME);
                m_BluetoothOnNotifyIcon.Visible = true;
                m_BluetoothOnNotifyIcon.Text = Utility.BLUETOOTH_ON_NOTIFY_TEXT;
                // As with the waiting icon, a click, a balloon click or the balloon closing each
                // dispose this icon.
                m_BluetoothOnNotifyIcon.Click +=
                            new EventHandler(BluetoothOnNotifyIcon_Click);
                m_BluetoothOnNotifyIcon.BalloonTipClicked +=
                            BluetoothOnNotifyIcon_BalloonTipClicked;
                m_BluetoothOnNotifyIcon.BalloonTipClosed +=
                            BluetoothOnNotifyIcon_BalloonTipClosed;
                m_BluetoothOnNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                m_BluetoothOnNotifyIcon.BalloonTipTitle = Utility.BLUETOOTH_ON_BALLOON_TIP_TITLE;
                m_BluetoothOnNotifyIcon.BalloonTipText = Utility.BLUETOOTH_ON_BALLOON_TIP_TEXT;
                m_BluetoothOnNotifyIcon.ShowBalloonTip(Utility.BALLOON_TIP_TIMEOUT);
            }// try
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in " +
                          "InitialiseBluetoothOnNotifyIcon, " +
                          "Exception Details {0} ",
                          ex.Message.ToString()));
            }
        }
        private void BluetoothOnNotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            ClearBluetoothNotification(m_BluetoothOnNotifyIcon);
        }
        private void BluetoothOnNotifyIcon_Click(object sender, EventArgs e)
        {
            ClearBluetoothNotification(m_BluetoothOnNotifyIcon);
        }
        private void BluetoothOnNotifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            ClearBluetoothNotification(m_BluetoothOnNotifyIcon);
        }
        private void BluetoothNotifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            ClearBluetoothNotification(m_BluetoothNotifyIcon);
        }
        private void OnExitClick(object sender, EventArgs e)
        {
            // The tray icon and menu are disposed before Environment.Exit so that the icon is
            // removed from the notification area; Exit does not return.
            m_ApplicationNotifyIcon.Dispose();
            m_ApplicationNotifyIcon = null;
            m_ApplicationContextMenu.Dispose();
            m_ApplicationContextMenu = null;
            Environment.Exit(Environment.ExitCode);
        }
        private void OnRestoreClick(object sender, EventArgs e)
        {
            // Show comes first because a minimised window was hidden by OnStateChanged.
            Show();
            WindowState = m_storedWindowState;
        }
        private void OnStateChanged(object sender, EventArgs args)
        {
            // Minimising hides the window from the taskbar. The minimised state itself is never
            // stored, so Restore returns the window to Normal or Maximized.
            if (WindowState == WindowState.Minimized)
                Hide();
            else
                m_storedWindowState = WindowState;
        }
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs
                                                                                    args)
                                                                                    {
            CheckTrayIcon();
        }
        private void CheckTrayIcon()
        {
            // The tray icon is visible exactly while the window is hidden. For example, minimise
            // leads to Hide, IsVisible becomes false and the icon is shown; Restore leads to Show
            // and the icon is hidden.
            ShowTrayIcon(!IsVisible);
        }
        private void ShowTrayIcon(bool show)
        {
            // Null when Bluetooth was never found, when icon setup failed, or after Exit has
            // disposed it.
            if (m_ApplicationNotifyIcon != null)
                m_ApplicationNotifyIcon.Visible = show;
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing ends the process at once instead of hiding to the tray, using the current
            // ExitCode (0 unless set elsewhere).
            Environment.Exit(Environment.ExitCode);
        }
        public void HandleConnectedManikinNames(object sender, EventArgs e)
        {
            try
            {
                // BeginInvoke queues the update on the list's UI thread and returns at once. The
                // surrounding try therefore catches only failures in scheduling; exceptions inside
                // the lambda arise later, on the UI thread.
                lstConnectedManikins.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Holds the shared static dictionary's lock while reading, so threads that use
                    // the same lock cannot change the dictionary during the loop.
                    lock (BLEDevice.m_ConnectedDictLock)
                    {
                        // An empty dictionary clears the whole list.
                        if (BLEDevice.ConnectedManikinStaticDict.Count <= 0)
                        {
                            lstConnectedManikins.Items.Clear();
                            return;
                        }
                        if (BLEDevice.ConnectedManikinStaticDict.Count <= 0)
                        {
                            lstConnectedManikins.Items.Clear();
                        }
                        // A false value removes the name; a true value adds it unless already
                        // present, so no duplicates appear. For example, dictionary {A: true, B:
                        // false} with list [B] gives [A]. A listed name that is absent from a
                        // non-empty dictionary is left as is.
                        for (int i = 0; i < BLEDevice.ConnectedManikinStaticDict.Count; i++)
                        {
                            var val = BLEDevice.ConnectedManikinStaticDict.ElementAt(i);
                            var key = val.Key;
                            if (val.Value == false)
                            {
                                lstConnectedManikins.Items.Remove(key);
                            }
                            else
                            {
                                if (!lstConnectedManikins.Items.Contains(key))
                                {
                                    lstConnectedManikins.Items.Add(key);
                                }
                            }
                        }

                    }
                }));
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception Occured in HandleConnectedManikinNames, " +
                                        "Exception Details {0} ",
                                        ex.Message.ToString()));
            }
        }
    }
}
