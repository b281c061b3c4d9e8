/*
 * Initializes the EDSDK on construction, keeping the returned status code.
 */
using CanonSDK;

namespace CanonSDK
{
    public class ICCProfile
    {
        /// <summary>
        /// Stays zero if initialization throws.
        /// </summary>
        uint err;
        public ICCProfile()
        {
            try
            {
                err = CanonSDK.EDSDK.EdsInitializeSDK();
            }
            catch{ }
        }
        public void GetICCProfile(string Path)
        {
        }
    }
}
