/*
 * Keeps one cached service client per device URI and one periodic keep-alive timer per device URL.
 * GetServiceClient hands out the cached client after a liveness call, and returns null when
 * creating or pinging fails. StartKeepAlive schedules a timer on the application dispatcher whose
 * ticks push the keep-alive call onto a worker thread through GetServiceClient. Both dictionaries
 * are static and shared across threads, so every access to them happens under a lock on the
 * dictionary itself.
 */
namespace Elnolin.DeviceOperations
{
    using System;
    using System.Collections.Generic;
    using DesktopClientLib.ServiceHttpClient;
    using DesktopClientLib.Services;
    using Nero.DeviceManagerLibrary;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Library.Helper;
    using System.Windows;
    using System.Windows.Threading;

    public static class DeviceExtensions
    {
        /// <summary>
        /// Clients are created on first request and are never removed here, so the same instance
        /// serves every later call for that URI.
        /// </summary>
        private static Dictionary<Uri, ServiceClient> serviceClient = new Dictionary<Uri, ServiceClient>();

        private static IDictionary<Uri, DispatcherTimer> keepAliveTimers = new Dictionary<Uri, DispatcherTimer>();
        /// <summary>
        /// Keep-alive interval in seconds, passed to TimeSpan.FromSeconds.
        /// </summary>
        private static int keepAliveTimeOut = 600; // 10 minutes

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static ServiceClient GetServiceClient(Uri deviceUri)
        {
            if (deviceUri == null)
            {
                throw new ArgumentNullException("deviceUri");
            }

            ServiceClient client = null;
            try
            {
                // The lookup and the insert share one lock, so two threads asking for a new URI
                // cannot both add it; Dictionary.Add would throw on the duplicate.
                lock (serviceClient)
                {
                    if (serviceClient.ContainsKey(deviceUri))
                    {
                        client = serviceClient[deviceUri];
                    }
                    else
                    {
                        client = new ServiceClient(deviceUri);
                        serviceClient.Add(deviceUri, client);
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }

            try
            {
                // The liveness call runs outside the lock on every request. If it throws, the
                // caller gets null, but the client stays cached for the next attempt.
                DiverseService.alive(client, null);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return null;
            }

            return client;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static void StartKeepAlive(this DeviceItem device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            Uri url = device.DeviceUrl;
            if (url == null)
            {
                return;
            }

            DispatcherTimer timer = new DispatcherTimer(
                 TimeSpan.FromSeconds(keepAliveTimeOut),
                 DispatcherPriority.Background,
                 (s, e) =>
                 {
                     // The tick runs on the dispatcher thread, so the network calls made through
                     // GetServiceClient are queued to a pool thread instead.
                     SimpleTaskThreadPool.QueueUserWorkItem(
                         () =>
                         {
                             ServiceClient client = DeviceExtensions.GetServiceClient(url);
                             if (client != null)
                             {
                                 try
                                 {
                                     DiverseService.keepAlive(client, null);
                                 }
                                 catch (Exception ex)
                                 {
                                     MHStackTrace.Instance.Trace(ex);
                                 }
                             }
                         });
                 },
                 Application.Current.Dispatcher);

            // Calling StartKeepAlive again for the same URL replaces the stored timer, so at most
            // one timer per URL stays in the dictionary. The old timer is stopped after the lock
            // is released.
            DispatcherTimer timerExists = null;
            lock (keepAliveTimers)
            {
                if (keepAliveTimers.TryGetValue(url, out timerExists))
                {
                    keepAliveTimers.Remove(url);
                }

                keepAliveTimers.Add(new KeyValuePair<Uri, DispatcherTimer>(url, timer));
            }

            if (timerExists != null)
            {
                timerExists.Stop();
            }

            //Start the new one
            timer.Start();
        }

        public static void StopKeepAlive(this DeviceItem device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            Uri url = device.DeviceUrl;
            if (url == null)
            {
                return;
            }

            // Stopping a device that was never started, or stopping it twice, does nothing beyond
            // the lookup.
            DispatcherTimer timer = null;
            lock (keepAliveTimers)
            {
                if (keepAliveTimers.TryGetValue(url, out timer))
                {
                    keepAliveTimers.Remove(url);
                }
            }

            if (timer != null)
            {
                timer.Stop();
            }
        }
    }
}
