/*
 * Checks that both device login paths fail and leave no usable handle when nothing at the
 * configured loopback address answers.
 */
using System;
using System.IO;
using System.Linq;
using fenriFen.iRNet;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>Logins through the device libraries' stand-ins, where no device answers.</summary>
    public class DeviceLoginTests
    {
        /// <summary>
        /// Shared device settings on loopback port 3000, used by both login paths.
        /// </summary>
        static readonly DeviceCfg Dev = new DeviceCfg { devname = "ir", devip = "127.0.0.1", port = 3000, usr = "u", pwd = "p" };

        [Fact]
        public void Thermometry_login_fails_and_logs_the_library_message()
        {
            var cam = new IRNetCam { dev = Dev };

            // A failed login keeps camUserId at -1 and appends the library's message to 日志.txt,
            // which must be its last line.
            Assert.False(IRNetCamHelper.Login(cam));
            Assert.Equal(-1, cam.camUserId);
            Assert.EndsWith("IRNetCamHelper.Login() 登录失败.no device answered", File.ReadAllLines("日志.txt").Last());
        }

        [Fact]
        public void Thermal_camera_client_login_fails_with_no_handle()
        {
            // Starts non-zero so the test shows that iR_Login resets it to IntPtr.Zero on failure.
            IntPtr handle = (IntPtr)1;
            Assert.False(CameraCommands.iR_Login(Dev, IntPtr.Zero, ref handle));
            Assert.Equal(IntPtr.Zero, handle);
        }
    }
}
