// Stand-ins for small helpers of the product's frameworks: extension methods, tracing
// (Nero.Library.Diagnostics), a work queue (Nero.Library.Helper), COM release helpers
// (Nero.MediaLibrary.Interop) and the Wi-Fi device's service client (DesktopClientLib), which is
// a plain stand-in: no service answers.
namespace Nero.Library.Extensions
{
    using System;
    using System.Collections.Generic;

    public static class StringExtensions
    {
        public static string TryUnescapeDataString(this string value)
        {
            try
            {
                return Uri.UnescapeDataString(value);
            }
            catch (UriFormatException)
            {
                return value;
            }
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }

    public static class EnumerableExtensions
    {
        public static int FindIndex<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            var index = 0;
            foreach (var item in items)
            {
                if (predicate(item))
                {
                    return index;
                }

                index++;
            }

            return -1;
        }
    }

    public static class ObjectExtensions
    {
        public static void ObjectNotDisposedError(this object value)
        {
            System.Diagnostics.Trace.TraceWarning("{0} was not disposed.", value.GetType().FullName);
        }
    }
}

namespace Nero.Framework.SmmBasics.Extensions
{
    using System;
    using System.IO;

    public static class FileInfoExtensions
    {
        public static DateTime SafeLastWriteTimeUtc(this FileInfo file)
        {
            try
            {
                return file.LastWriteTimeUtc;
            }
            catch (IOException)
            {
                return DateTime.MinValue;
            }
        }
    }
}

namespace Nero.Framework.Toolkit
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public static class ExceptionExtensions
    {
        public static bool IsComException(this Exception exception)
        {
            return exception is COMException;
        }

        public static bool IsIORelatedException(this Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException;
        }
    }
}

namespace Nero.MediaLibrary.Interop
{
    using System;
    using System.Runtime.InteropServices;

    public static class ComExtensions
    {
        /// <summary>
        /// Hands a COM object to the release delegate; a managed object holds nothing to release.
        /// </summary>
        public static void IfNotNullInvoke<T>(this T value, Func<object, int> release) where T : class
        {
            if (value != null && Marshal.IsComObject(value))
            {
                release(value);
            }
        }
    }
}

namespace Nero.Library.Diagnostics
{
    public static class Trace
    {
        public static void SetMark(string mark)
        {
            System.Diagnostics.Trace.WriteLine(mark, "Mark");
        }
    }
}

namespace Nero.Library.Helper
{
    using System;
    using System.Threading;

    public static class SimpleTaskThreadPool
    {
        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(state => action());
        }
    }
}

namespace DesktopClientLib.ServiceHttpClient
{
    using System;

    public class ServiceClient
    {
        public ServiceClient(Uri serviceUri)
        {
            this.ServiceUri = serviceUri;
        }

        public Uri ServiceUri { get; private set; }
    }
}

namespace DesktopClientLib.Services
{
    using System;
    using DesktopClientLib.ServiceHttpClient;

    /// <summary>
    /// Plain stand-in for the Wi-Fi device's service: no service answers here.
    /// </summary>
    public static class DiverseService
    {
        public static void alive(ServiceClient client, object state)
        {
            throw new InvalidOperationException("No service at " + client.ServiceUri);
        }

        public static void keepAlive(ServiceClient client, object state)
        {
            throw new InvalidOperationException("No service at " + client.ServiceUri);
        }
    }
}
