using System;
using System.Windows;
using System.Threading;
using System.Reflection;
using System.Windows.Input;

namespace BELRORIA
{
    public partial class App : Application
    {
        private Mutex mutex;
        private PianoWindow piano;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            piano = null;
            // The mutex is named, so every process that opens this name shares it. That makes it a
            // single-instance guard.
            mutex = new Mutex(false, "SOLVIMEX Libretto Piano");

            // Runs before any window is created, so the window never sees tablet devices.
            DisableWPFTabletSupport();
            
            // With a zero timeout this returns at once. True means this process now owns the
            // mutex; false means another instance holds it.
            if (mutex.WaitOne(0, false))
            {
                piano = new PianoWindow();
                piano.Show();
                piano.FitAtScreen();
            }
            else
            {
                // Cleared so Application_Exit does not release a mutex this process never
                // acquired, which would throw.
                mutex = null;
                Shutdown();
            }        
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (piano != null)
                piano.OnExit();
            // Null when another instance owned the mutex, so only a mutex that WaitOne granted is
            // released.
            if (mutex != null)
                mutex.ReleaseMutex();
        }

        // See http://stackoverflow.com/questions/11072067/how-to-disable-wpf-tablet-support
        public static void DisableWPFTabletSupport()
        {
            // Get a collection of the tablet devices for this window.  
            TabletDeviceCollection devices = Tablet.TabletDevices;

            if (devices.Count > 0)
            {
                // Use private reflection to get the field that controls tablet support.
                Type inputManagerType = typeof(InputManager);
                object stylusLogic = inputManagerType.InvokeMember("StylusLogic",
                                            BindingFlags.GetProperty |
                                            BindingFlags.Instance | BindingFlags.NonPublic,
                                            null, InputManager.Current, null);

                if (stylusLogic != null)
                {
                    // Get the type of the StylusLogic object.
                    Type stylusLogicType = stylusLogic.GetType();

                    // Loop until there are no more devices to remove.
                    while (devices.Count > 0)
                    {
                        // Remove the first tablet device in the devices collection.
                        stylusLogicType.InvokeMember("OnTabletRemoved", BindingFlags.InvokeMethod | BindingFlags.Instance |
                                                        BindingFlags.NonPublic, null, stylusLogic, new object[] { (uint)0 });
                    }
                }
            }
        }

    }
}
