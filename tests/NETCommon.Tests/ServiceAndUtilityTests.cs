/*
 * Covers the service-account helpers SCM and LSAUtility, the Reflection wrapper, the time-limited
 * SmartCacheDependency and the assembly policy, each through a small direct call sequence.
 */
using System;
using System.IO;
using NETCommon.App;
using NETCommon.Services;
using Xunit;

namespace NETCommon.Tests
{
    public class ServiceAndUtilityTests
    {
        /// <summary>
        /// The service account set-up goes to advapi32 (Windows only): here the call must reach
        /// that DLL; on Windows an unknown service has no account.
        /// </summary>
        [Fact]
        public void ServiceAccountSetupCallsTheServiceControlManager()
        {
            // The SCM is disposed whichever platform branch runs.
            using (SCM scm = new SCM())
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    Assert.Null(scm.GetServiceAccount("NoSuchService" + Guid.NewGuid().ToString("N")));
                    return;
                }
                Assert.Contains("advapi32", Assert.Throws<DllNotFoundException>(() => scm.ChangeServiceAccount("ArchiverService", @".\svcuser", "pw")).Message);
                Assert.Contains("advapi32", Assert.Throws<DllNotFoundException>(() => LSAUtility.SetRight("svcuser", "SeServiceLogonRight", out string error)).Message);
            }
        }

        class Settings
        {
            string server = "smtp.local";
            private int Retries { get; set; } = 3;
            public string Server { get { return server; } }
            public string Describe(string prefix) { return prefix + Server + "/" + Retries; }
        }

        [Fact]
        public void ReflectionCacheAndAssemblyPolicyServeAProgram()
        {
            // Reflection reaches the private Retries property. Indexer names match in any case,
            // but CallMethod needs the exact case of Describe, so "describe" throws.
            Reflection settings = new Reflection(new Settings());
            settings["retries"] = 5;
            Assert.Equal(5, settings["RETRIES"]);
            Assert.Equal("to smtp.local/5", settings.CallMethod("Describe", "to "));
            Assert.Throws<MissingMethodException>(() => settings.CallMethod("describe", "to "));

            int loads = 0;
            // The first request calls GetData and the second reuses its value. After sleeping
            // longer than the 300 given here, a request loads again, which gives 2.
            SmartCacheDependency cache = new SmartCacheDependency(300);
            cache.GetData += (s, e) => e.Data = ++loads;
            Assert.Equal(1, cache.GetCurrentData());
            Assert.Equal(1, cache.GetCurrentData());
            System.Threading.Thread.Sleep(400);
            Assert.Equal(2, cache.GetCurrentData());

            // A second Init call must not fail. Afterwards an unknown assembly still fails to load
            // with FileNotFoundException.
            CommonComponentPolicy.Current.Init();
            CommonComponentPolicy.Current.Init();
            Assert.Throws<FileNotFoundException>(() => AppDomain.CurrentDomain.Load("NoSuchComponent"));
        }
    }
}
