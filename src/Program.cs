using System.Runtime.InteropServices;
using Callevia.Desktop.UI;

namespace Callevia.Desktop;

internal static class Program
{
    private const string MutexName = "CalleviaDesktop_SingleInstance_Mutex";
    private const string WakeEventName = "CalleviaDesktop_WakeUp_Event";
    public const string AppUserModelId = "Callevia.MusicPlayer";

    [DllImport("shell32.dll", SetLastError = true)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string appId);

    [STAThread]
    private static void Main(string[] args)
    {
        // Give the process an explicit taskbar identity so every launch shares it.
        try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); } catch { }

        // The mutex is held for the whole of Main; a second launch sees createdNew false and only
        // signals the wake event.
        using var mutex = new Mutex(true, MutexName, out bool createdNew);

        if (!createdNew)
        {
            try
            {
                // A second launch that finds no wake event yet (the first copy still starting)
                // simply exits.
                using (var existingHandle = EventWaitHandle.OpenExisting(WakeEventName))
                    existingHandle.Set();
                return;
            }
            catch { return; }
        }

        // The event is created only after the mutex is won, so only the first copy ever creates
        // it.
        using var wakeUpHandle = new EventWaitHandle(false, EventResetMode.AutoReset, WakeEventName);

        ApplicationConfiguration.Initialize();

        // Only the first argument is passed on as a deep link; a second launch never forwards its
        // arguments.
        string? deepLink = args.Length > 0 ? args[0] : null;
        var mainForm = new MainForm(deepLink);

        // Background listener — restores the window while the process stays resident.
        var wakeThread = new Thread(() =>
        {
            while (true)
            {
                // WaitOne with no timeout blocks until another launch calls Set; AutoReset
                // releases one wait per signal.
                if (!wakeUpHandle.WaitOne())
                    continue;

                // Once the form is gone there is nothing left to restore.
                if (mainForm.IsDisposed)
                    break;

                try
                {
                    // BeginInvoke marshals the restore onto the UI thread; it throws before the
                    // handle is created and once the form is disposed, and only the latter ends
                    // the loop.
                    mainForm.BeginInvoke(new Action(() =>
                    {
                        if (mainForm.WindowState == FormWindowState.Minimized)
                            mainForm.WindowState = FormWindowState.Normal;
                        mainForm.Show();
                        mainForm.Activate();
                        mainForm.BringToFront();
                    }));
                }
                catch { if (mainForm.IsDisposed) break; }
            }
        }) { IsBackground = true, Name = "WakeUpListener" };
        wakeThread.Start();

        // Run pumps the message loop for the form's whole lifetime.
        Application.Run(mainForm);
    }
}
