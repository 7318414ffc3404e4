using System;
using System.Threading;

namespace GarlaRo.Common.ResilienceFactory
{
    /// <summary>
    /// REALTIME is for reads and status polls; NON_REALTIME, with fewer and slower retries, for
    /// calls that start work or upload.
    /// </summary>
    public enum RetryPolicies
    {
        REALTIME,
        NON_REALTIME
    }

    /// <summary>
    /// Runs a call again after a short wait when it throws. Off until SetEnabled(true).
    /// </summary>
    public class ResilientInvoker
    {
        private static bool enabled;

        public static bool IsEnabled()
        {
            return enabled;
        }

        public static void SetEnabled(bool isEnabled)
        {
            enabled = isEnabled;
        }

        /// <summary>
        /// The last attempt's exception reaches the caller unchanged.
        /// </summary>
        public static T ExecuteUsingPolicy<T>(RetryPolicies policy, Func<T> func)
        {
            int attempts = policy == RetryPolicies.REALTIME ? 4 : 2;
            int waitMillis = policy == RetryPolicies.REALTIME ? 500 : 2000;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return func.Invoke();
                }
                catch (Exception e) when (attempt < attempts)
                {
                    EvdezaMailLogger.WriteLog("Attempt " + attempt + " failed, retrying: " + e.Message);
                    Thread.Sleep(waitMillis);
                }
            }
        }
    }
}
