// Stand-in for SMKCOM.WMI from the maker's common library, which is not served. Windows'
// management service is not here: it reports a few facts of this machine from the runtime.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SMKCOM
{
    public class WMI
    {
        public string hwid = "";
        private readonly Dictionary<string, string> elements = new Dictionary<string, string>();

        public void Load()
        {
            elements["machineName"] = Environment.MachineName;
            elements["osVersion"] = Environment.OSVersion.ToString();
            elements["processorCount"] = Environment.ProcessorCount.ToString();
            using (MD5 md5 = MD5.Create())
            {
                hwid = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).Replace("-", "").Substring(0, 16);
            }
            elements["hwid"] = hwid;
        }

        /// <summary>The named fact, or "false" when this stand-in does not know it.</summary>
        public string getHardwareElement(string name)
        {
            if (elements.Count == 0) Load();
            string value;
            return elements.TryGetValue(name, out value) ? value : "false";
        }
    }
}
