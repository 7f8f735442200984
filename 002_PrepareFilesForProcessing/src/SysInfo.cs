/*
 * Answers whether a named check passes by loading an assembly from a fixed subfolder of Common
 * Program Files through reflection. It creates an instance from that assembly with the name and
 * two integers as constructor arguments, then reads the value its V method returns. The assembly
 * load is attempted at most once, because _loaded is set in a finally block; after a failed load,
 * _asm stays null and every later call returns false. Both public methods are marked Synchronized,
 * so calls are serialized, and any exception ends in false.
 */
using System;
using System.Reflection;

namespace PrepareFilesForProcessing
{
    public static class SysInfo
    {
        private static Assembly _asm = null;
        private static bool _loaded = false;

        private static void Cleanup()
        {
            try
            {
                GC.WaitForPendingFinalizers();
            }
            catch { }

            try
            {
                GC.Collect();
            }
            catch { }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool CheckInfo(string name)
        { return CheckInfoEx(name, 0, 4); }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool CheckInfoEx(string name, int id, int p)
        {
            try
            {
                string strFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                strFile = System.IO.Path.Combine(strFile, "GalviVel");
                strFile = System.IO.Path.Combine(strFile, "mcl1.dll");
                // The file is checked before the once-only load, so a missing file returns false
                // without setting _loaded, and the load can still happen on a later call.
                if (!System.IO.File.Exists(strFile))
                    return false;

                if (!_loaded)
                {
                    try
                    {
                        _asm = Assembly.LoadFile(strFile);
                    }
                    finally { _loaded = true; }
                }
                if (_asm == null)
                    return false;

                object obj = _asm.CreateInstance("m1.M1",
                    false,
                    BindingFlags.CreateInstance | BindingFlags.Instance
                    | BindingFlags.Public,
                    null,
                    new object[] { name, id, p },
                    System.Globalization.CultureInfo.InvariantCulture,
                    null);
                if (obj == null) return false;
                try
                {
                    object v = obj.GetType().InvokeMember("V",
                        BindingFlags.InvokeMethod | BindingFlags.Instance |
                        BindingFlags.Public,
                        null,
                        obj,
                        null);

                    int x = Convert.ToInt32(v);
                    // Only the results 2 and 3 count as passing; for example, V returning 1 or 4
                    // gives false, as does a value Convert.ToInt32 cannot convert.
                    return (x == 2 || x == 3);
                }
                finally { Cleanup(); }
            }
            catch { }
            return false;
        }
    }
}
