/*
 * Loads the tray controller executable by reflection from ControlServer.Bin and calls its types
 * without any window. Controller creates its ServiceController for a service name, and Call
 * invokes a public method by name. Call unwraps TargetInvocationException so the method's own
 * exception reaches the test. One test starts and stops the control and reconstruction services,
 * then calls WaitForPort on both servers' ports. The other expects NetUseConnect to fail with a
 * Win32Exception for a share on a host that cannot be reached.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

namespace Evvovik.Tests
{
    /// <summary>
    /// The tray controller's parts that run without a window, loaded from the program's folder as
    /// the program loads them.
    /// </summary>
    public class TrayControllerTests
    {
        /// <summary>
        /// The assembly loads once, when the class is first used; if it cannot be loaded, every
        /// test in this class fails.
        /// </summary>
        private static readonly Assembly Tray = Assembly.LoadFrom(Path.Combine(ControlServer.Bin, "NGServerController.exe"));

        private static object Controller(string service)
        {
            object controller = Activator.CreateInstance(Tray.GetType("Evvovik.NGServerController.ServiceController"));
            controller.GetType().GetProperty("ServiceName").SetValue(controller, service);
            return controller;
        }

        private static object Call(object controller, string method, params object[] args)
        {
            try
            {
                return controller.GetType().GetMethod(method).Invoke(controller, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        [Fact]
        public void ServersStartAndStopThroughTheServiceController()
        {
            object control = Controller("Evvovik Control Server"), reco = Controller("CBRecoService");
            // servers of earlier tests may still be ending
            Call(control, "WaitForStatus", ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            Call(reco, "WaitForStatus", ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));

            Call(control, "Start");
            Call(reco, "Start");
            Call(control, "WaitForStatus", ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            Call(reco, "WaitForStatus", ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            // CanStop is read while the control service is running.
            Assert.True((bool)control.GetType().GetProperty("CanStop").GetValue(control));
            Call(control, "Stop");
            Call(reco, "Stop");
            Call(control, "WaitForStatus", ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            Call(reco, "WaitForStatus", ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            ControlServer.WaitForPort(ControlServer.Port, false);
            ControlServer.WaitForPort(RecoServer.Port, false);
        }

        [Fact]
        public void ShareOfAnUnreachableRemoteMachineIsRefused()
        {
            MethodInfo connect = Tray.GetType("Evvovik.NGServerController.NetUtil").GetMethod("NetUseConnect");
            TargetInvocationException e = Assert.Throws<TargetInvocationException>(() =>
                connect.Invoke(null, new object[] { @"\\no-such-rcu.invalid\Datacontainer", null, "user", "password" }));
            Assert.Equal(53, Assert.IsType<Win32Exception>(e.InnerException).NativeErrorCode);
        }
    }
}
