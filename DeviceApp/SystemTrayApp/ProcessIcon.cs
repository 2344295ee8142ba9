namespace SystemTrayApp
{
    using System;
    using System.Windows.Forms;

    using System.IO;
    using System.Threading;



    /// <summary>
    /// Owns the tray icon. Dispose removes the icon from the tray at once.
    /// </summary>
    class ProcessIcon : IDisposable
    {
        internal NotifyIcon ni;
        
        public ProcessIcon()
        {            
            ni = new NotifyIcon();                       

        }



        public void Display()
        {

            // Put the icon in the system tray and allow it react to mouse clicks.               
            ni.MouseClick += new MouseEventHandler(ni_MouseClick);
            ni.Icon = Properties.Resources.SystemTrayApp;
            ni.Text = "MELSALIO eSMART Device Agent";
            ni.Visible = true;

            // Attach a context menu.
            ni.ContextMenuStrip = new ContextMenus().Create();

            // Exit ends the process with Environment.Exit, past Program.Main's using: the icon is
            // removed here, and not later by its finalizer (which hangs Mono), on the thread that
            // shows it, whichever thread exits (Ng2Agent exits from a worker).
            SynchronizationContext ui = SynchronizationContext.Current;
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => ui.Send(state => ni.Dispose(), null);

        }

        public void Dispose()
        {

            // When the application closes, this will remove the icon from the system tray immediately.
            ni.Dispose();
        }


        internal void ni_MouseClick(object sender, MouseEventArgs e)
        {
        }

    }
}
