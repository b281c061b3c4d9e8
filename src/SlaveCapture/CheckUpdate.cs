using System;
using System.Text;
using System.Net;
using System.IO;
using System.Reflection;

// check update and version
namespace SlaveCapture
{
    class CheckUpdate
    {
        /// <summary>
        /// Read once from application settings when the object is constructed; every CheckVersion
        /// call on this instance reuses it.
        /// </summary>
        private string URL = Properties.Settings.Default.UpdateURL;

        public CheckUpdate()
        {
        }

        /// <summary>
        /// Returns the whole response body decoded as Windows-1252 text. If the request, the
        /// response or the read fails, it returns an empty string instead, so callers see a network
        /// error and an empty file the same way.
        /// </summary>
        public string CheckVersion()
        {
             string website = "";

             try
             {
                 HttpWebRequest Req = (HttpWebRequest)WebRequest.Create(URL);
                 // Twenty seconds, in milliseconds; a timeout throws inside the try and ends in
                 // the catch, giving an empty string.
                 Req.Timeout = 20000;
                 Req.UserAgent = "Code Sample Web Client";
                 HttpWebResponse webResponse = (HttpWebResponse)Req.GetResponse();
                 Encoding enc = Encoding.GetEncoding(1252);

                 // read response side web code
                 StreamReader loResponseStream = new
                     StreamReader(webResponse.GetResponseStream(), enc);

                 website = loResponseStream.ReadToEnd();
                 
                 webResponse.Close();
                 loResponseStream.Close();
             }
             catch
             {
                 website = "";
             }

             return website;
        }

        public enum VersionChecked
        {
            NotConnect,
            IsLatest,
            NotLatest
        }

        public VersionChecked VersionIsLatest()
        {
            VersionChecked result = VersionChecked.NotLatest;
             
            // check update and internet
            string latestVersion = CheckVersion().Trim();
            if (latestVersion == "") { result = VersionChecked.NotConnect; }
            // Checked after the empty case; AssemblyVersion is never empty, so at most one of the
            // two assignments takes effect.
            if (latestVersion == AssemblyVersion) { result = VersionChecked.IsLatest; }

            return  result;
        }

        /// <summary>
        /// Falls back to the assembly's file name without extension when there is no title
        /// attribute or its title is empty.
        /// </summary>
        public string AssemblyTitle
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public string AssemblyVersion
        {
            get
            {
                // This is the text that VersionIsLatest compares character for character with the
                // downloaded version.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public string AssemblyDescription
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public string AssemblyProduct
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public string AssemblyCompany
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }
    }
}
