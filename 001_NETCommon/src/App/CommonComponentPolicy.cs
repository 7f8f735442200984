/*
 * Hooks the application domain's assembly-resolve event so that an assembly the runtime can't find
 * is loaded from a fixed subfolder of the common program files folder. The single instance comes
 * from Current, and Init has to run before the first failing load for the redirect to apply.
 */
using System;
using System.Reflection;
using System.IO;

namespace NETCommon.App
{
    public class CommonComponentPolicy
    {
        private static bool init = false;
        private static CommonComponentPolicy current;

        /// <summary>
        /// Redirect the assembly load to the %CommonProgramFiles%/GalviVel
        /// </summary>
        private CommonComponentPolicy() { }

        Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                root = Path.Combine(root, "GalviVel");

                string s;
                int index = args.Name.IndexOf(',');

                s = (index > 0 ? args.Name.Substring(0, index) + ".dll" : args.Name + ".dll"); 
                
                string path = Path.Combine(root, s);

                return Assembly.LoadFile(path);
            }
            catch
            {
                // Returning null lets the runtime report its usual load failure.
                return null;
            }
        }

        public void Init()
        {
            // The static flag keeps repeated Init calls from attaching the handler more than once.
            if (init)
            {
                return;
            }
            
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            init = true;
        }

        public static CommonComponentPolicy Current
        {
            get
            {
                if (current == null)
                {
                    current = new CommonComponentPolicy();
                }

                return current;
            }
        }
    }
}
