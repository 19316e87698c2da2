using System;
using System.IO;
using System.Reflection;
using System.Web.Hosting;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The example site web/, copied to a temporary folder with the built assemblies in its bin/ and
    /// hosted in-process; a test runs itself again inside it.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        static Host host = null;
        static bool bInside = false;

        static void Copy(string strFrom, string strTo)
        {
            Directory.CreateDirectory(strTo);
            foreach (string strFile in Directory.GetFiles(strFrom)) File.Copy(strFile, Path.Combine(strTo, Path.GetFileName(strFile)), true);
            foreach (string strDir in Directory.GetDirectories(strFrom)) Copy(strDir, Path.Combine(strTo, Path.GetFileName(strDir)));
        }

        /// <summary>
        /// Outside the host, runs the named test of obj inside it and answers true; inside, false.
        /// </summary>
        public static bool RunInside(object obj, string strTest)
        {
            if (bInside) return false;
            if (null == host)
            {
                string strDir = Path.Combine(Path.GetTempPath(), "freegrid-site-" + Guid.NewGuid().ToString("N"));
                Copy(TestDb.WebDir, strDir);
                Copy(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(strDir, "bin"));
                host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", strDir + "/");
            }
            string strError = host.Run(obj.GetType().FullName, strTest);
            Assert.True(null == strError, strError);
            return true;
        }

        public string Run(string strType, string strTest)
        {
            bInside = true;
            try
            {
                Type type = Type.GetType(strType);
                type.GetMethod(strTest).Invoke(Activator.CreateInstance(type), null);
                return null;
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException.ToString();
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
