/*
 * Decides whether a path points to another machine. The constructor records, in lower case, every
 * anycast, multicast and unicast address of every network interface, the machine name plus
 * localhost, and the drive names that WMI's Win32_LogicalDisk reports as network drives. Errors
 * while gathering addresses or drives are swallowed, which can leave that list partly or wholly
 * empty. IsNetworkPath compares a path against these lists as they were when the object was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace NETCommon
{
    public class PathInfo
    {
        List<String> ipAddresses;
        List<String> localComputer;
        List<String> networkDrives;
        /// <summary>
        /// The addresses plus the local names. A UNC host found in this list means the local
        /// machine.
        /// </summary>
        List<String> lowerCheckList;
        public PathInfo()
        {
            ipAddresses = new List<string>();
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();
                    // Do the CastAddresses
                    foreach (IPAddressInformation anycast in ipProperties.AnycastAddresses)
                    {
                        ipAddresses.Add(anycast.Address.ToString().ToLower());  
                    } // end CastAddresses foreach
                    // Do the MultiCastAddresses
                    foreach (IPAddressInformation multicast in ipProperties.MulticastAddresses)
                    {
                        ipAddresses.Add(multicast.Address.ToString().ToLower());  
                    } // end MultiCastAddresses foreach
                    // Do the UnitCastAddresses
                    foreach (IPAddressInformation unicast in ipProperties.UnicastAddresses)
                    {
                        ipAddresses.Add(unicast.Address.ToString().ToLower());  
                        
                    } // end UnitCast foreach        
                } // end Network Interface foreach
               
            }
            catch
            { }
            
            localComputer = new List<string>();
            localComputer.Add(Environment.MachineName.ToLower());
            localComputer.Add("localhost");
            
            networkDrives = new List<string>();
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_LogicalDisk");
                try
                {
                    foreach (ManagementObject mo in managementClass.GetInstances())
                    {
                        UInt32 type = Convert.ToUInt32(mo.GetPropertyValue("DriveType"));
                        String strName = Convert.ToString(mo.GetPropertyValue("Name"));
                        //drive type 4 are network drives 
                        if (type == 4 && !String.IsNullOrEmpty(strName))
                        {
                            networkDrives.Add(strName.ToLower());
                        }
                    }
                }
                finally
                {
                    managementClass.Dispose();
                }
            }
            catch
            { }

            lowerCheckList = new List<string>(ipAddresses);
            lowerCheckList.AddRange(localComputer);

        }

        /// <summary>
        /// A drive path is a network path only if its drive is a network drive, and a UNC path is
        /// one unless its host is local. For example, \\localhost\share gives false, \\server\share
        /// gives true, and Z:\docs gives true only if Z: was a network drive when this object was
        /// built.
        /// </summary>
        public bool IsNetworkPath(String path)
        {
            if (path != null) { path = path.Trim().ToLower(); }
            
            // Null, empty or all-whitespace input throws, while a one-character path such as "c"
            // returns false.
            if (String.IsNullOrEmpty(path))
            { throw new ArgumentNullException("The path is invalid"); }
            
            if(path.Length < 2)
            { return false; }

            if (path[1] == ':')
            {
                //Here are mapped drives dx: format
                if (this.networkDrives.Contains(path.Substring(0, 2)))
                { return true; }
                return false;
            }
            else if (path.StartsWith(@"\"))
            {
                foreach (String sa in lowerCheckList)
                {
                    //paths on the local computer are not network paths
                    if(path == @"\\" + sa || path.StartsWith(@"\\" + sa + @"\"))
                    {
                        return false;
                    }
                }
                return true;
            }

            // Anything else, such as a relative path like folder\file, is rejected.
            throw new ArgumentException("The path is invalid");
        }
    }
}
