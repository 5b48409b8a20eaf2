/*
 * Keeps one shared ITalleVik: the getter creates a TalleVik on first read, and the setter
 * replaces it, so later reads return whatever was last assigned.
 */
using CVVSWrapperLibManaged;

namespace AzureSDKWrapper
{
    public sealed class TalleVikSingleton
    {
        
        private static ITalleVik instance = null;
        

        public static ITalleVik Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TalleVik();
                }
                return instance;
            }
            set
            {
                instance = value;
            }

        }
    }
}
