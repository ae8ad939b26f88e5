/*
 * Checks environment-wide settings: version queries, the working and locale directories, ${HOME}
 * expansion, and the modules path, including one longer than 5000 characters. It also checks that
 * Dispose makes later calls throw and that Init works again after the last Dispose. A separate
 * class checks that the licensing calls raise XPRMLicenseException with a nonzero code.
 */
using System;
using System.IO;
using Mosel;
using Xunit;

namespace Mosel.Tests
{
    public class EnvironmentTests
    {
        [Fact]
        public void SettingsAreKeptAndDisposeEndsTheEnvironment()
        {
            XPRM xprm = XPRM.Init();
            Assert.True(xprm.GetVersion().Major > 0 || xprm.GetVersion().Minor > 0);
            Assert.NotNull(xprm.GetVersion(XPRMVersionType.BIM).ToString());
            Assert.NotNull(xprm.GetVersion(XPRMVersionType.NI).ToString());

            string dir = TestSupport.TempDir();
            xprm.WorkDir = dir;
            Assert.Equal(dir, xprm.WorkDir);
            xprm.SetLocaleDir(dir);
            Assert.Equal(dir, xprm.GetLocaleDir());

            string home = Environment.GetEnvironmentVariable("HOME");
            // ExpandPath replaces ${HOME} with the environment variable's value.
            Assert.Equal(home + "/m.mos", xprm.ExpandPath("${HOME}/m.mos"));

            xprm.SetModulesPath("/opt/a:/opt/b");
            Assert.Equal("/opt/a:/opt/b", xprm.GetModulesPath());
            xprm.SetAutoUnloadModules(false);
            xprm.FlushModules();
            xprm.RemoveTmpDir();

            xprm.Dispose();
            // After Dispose, any call throws with "already been disposed" in its message.
            XPRMException e = Assert.Throws<XPRMException>(() => xprm.GetVersion());
            Assert.Contains("already been disposed", e.Message);
        }

        [Fact]
        public void LongModulesPathNeedsALargerBuffer()
        {
            using (XPRM xprm = XPRM.Init())
            {
                // "/opt/" plus 5000 letters makes 5005 characters, and the getter must return all
                // of them.
                string path = "/opt/" + new string('m', 5000);
                xprm.SetModulesPath(path);
                Assert.Equal(path, xprm.GetModulesPath());
            }
        }

        [Fact]
        public void EnvironmentStartsAgainAfterTheLastDispose()
        {
            // Init and Dispose once, so that the next Init starts a fresh environment that must
            // compile and run a model.
            XPRM.Init().Dispose();
            using (XPRM xprm = XPRM.Init())
            {
                XPRMModel m = TestSupport.Load(xprm, "model again\n writeln(\"up\")\nend-model\n");
                Assert.Equal("up\n", TestSupport.Run(m));
            }
        }
    }

    public class LicenceTests
    {
        [Fact]
        public void StandInGrantsNoLicence()
        {
            using (XPRM xprm = XPRM.Init())
            {
                // The result of the licence call is passed back to License, and this must throw
                // XPRMLicenseException with a nonzero code and a message.
                XPRMLicenseException e = Assert.Throws<XPRMLicenseException>(
                    () => XPRM.License(XPRM.License("x.lic")));
                Assert.NotEqual(0, e.MoselErrorCode);
                Assert.False(string.IsNullOrEmpty(e.Message));
                Assert.Throws<XPRMLicenseException>(() => XPRM.License(XPRM.License(2, "y.lic")));
                XPRM.BeginLicensing();
                XPRM.EndLicensing();
            }
        }
    }
}
