/*
 * Wraps the native WinSecuritySDK library. It picks the 32-bit or 64-bit DLL on each call from
 * Environment.Is64BitProcess. Init calls the native init. Get_patiForWait reads the native
 * get_pati string, and if it is blank, runs Init and polls every 500 ms until a value appears or
 * the timeout passes. Any exception while reading or polling is swallowed, so the caller may get
 * an empty string.
 */
using System;
using System.Threading;
namespace Kingshop.Api.PinDuoDuo
{
    public class PDD
    {

        /// <summary>
        /// Both nested classes bind the same entry points to different relative DLL paths. Only the
        /// class matching the process bitness is called, so the other DLL is never loaded.
        /// </summary>
        private class PDD32
        {
            [System.Runtime.InteropServices.DllImport("PDD\\32\\WinSecuritySDK.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public static extern void init(string strAppName = "");

            [System.Runtime.InteropServices.DllImport("PDD\\32\\WinSecuritySDK.dll")]
            public static extern IntPtr get_pati();
        }
        private class PDD64
        {
            [System.Runtime.InteropServices.DllImport("PDD\\64\\WinSecuritySDK.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public static extern void init(string strAppName = "");

            [System.Runtime.InteropServices.DllImport("PDD\\64\\WinSecuritySDK.dll")]
            public static extern IntPtr get_pati();
        }


        /// <summary>
        /// With throwError false, any failure from the native call, such as a missing DLL, is
        /// ignored.
        /// </summary>
        public static void Init(bool throwError)
        {
            try
            {
                if (Environment.Is64BitProcess)
                {
                    PDD64.init();
                }
                else
                {
                    PDD32.init();
                }
            }
            catch (Exception)
            {
                if (throwError)
                {
                    throw;
                }
            }
        }
        static string Get_pati()
        {
           if (Environment.Is64BitProcess)
            {
                var ptr = PDD64.get_pati();
                // The returned pointer is read as an ANSI string. A null pointer gives null, which
                // the blank checks below treat as no value.
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptr);
            }
            else
            {
                var ptr = PDD32.get_pati();
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptr);
            }
        
        }
        const int singleTimeWaitTime = 500;
        const int defaultWaitTime = 10000;

        public static string Get_patiForWait()
        {
            return Get_patiForWait(defaultWaitTime);
        }
        /// <summary>
        /// Example: the default 10000 ms at 500 ms a step allows at most 20 polls after Init, plus
        /// one final read if still blank.
        /// </summary>
        public static string Get_patiForWait(int millisecondsTimeout)
        {
            string pati = string.Empty;
            try
            {
                pati = Get_pati();
                if (string.IsNullOrWhiteSpace(pati))
                {
                    Init(true);
                    int timeoutCount = 0;
                    do
                    {
                        Thread.Sleep(singleTimeWaitTime);
                        pati = Get_pati();
                        timeoutCount += singleTimeWaitTime;
                    } while (string.IsNullOrWhiteSpace(pati) && timeoutCount < millisecondsTimeout);
                    if (string.IsNullOrWhiteSpace(pati))
                    {
                        pati = Get_pati();
                    }
                }
            }
            catch (Exception)
            {
            }

            return pati;
        }
    }

}
