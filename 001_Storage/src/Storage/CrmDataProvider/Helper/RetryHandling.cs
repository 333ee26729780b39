/*
 * Runs a delegate until it succeeds or its retries run out, pausing between attempts. The generic
 * form returns the delegate's result; the other form returns true. Both catch every exception and
 * rethrow the last one once the attempt count passes the limit.
 */
using System;
using System.Threading;

/// <summary>
/// Provides retry capabilities.
/// </summary>
namespace Storage.CrmDataProvider.Helper
{
    public class RetryHandling
    {
#pragma warning disable CS1587 // XML comment is not placed on a valid language element
        public delegate void RetryDelegate();
        public delegate T RetryDelegate<out T>();
        public static T Retry<T>(RetryDelegate<T> retryDelegate, int numberOfRetries = 3, int msPause = 200)
        {
            T returnValue;
            int triedTimes = 0;
            while (true)
            {
                try
                {
                    triedTimes++;
                    returnValue = retryDelegate();
                    break;
                }
                catch (Exception)
                {
                    // The count includes the first call. With the default of 3, the delegate runs
                    // up to four times, and no pause follows the final failure. A retry count of 0
                    // or below gives a single attempt.
                    if (triedTimes > numberOfRetries)
                    {
                        throw;
                    }
                    if (msPause > 0)
                    {
                        Thread.Sleep(msPause);
                    }
                }
            }

            return returnValue;
        }

        public static bool Retry(RetryDelegate retryDelegate, int numberOfRetries = 3, int msPause = 200)
        {
            bool returnValue;
            int triedTimes = 0;
            while (true)
            {
                try
                {
                    triedTimes++;
                    retryDelegate();
                    // This method only ever returns true; a failure comes out as the rethrown
                    // exception.
                    returnValue = true;
                    break;
                }
                catch (Exception)
                {
                    if (triedTimes > numberOfRetries)
                    {

                        throw;
                    }
                    if (msPause > 0)
                    {
                        Thread.Sleep(msPause);
                    }
                }
            }

            return returnValue;
        }
#pragma warning restore CS1587 // XML comment is not placed on a valid language element
    }
}
