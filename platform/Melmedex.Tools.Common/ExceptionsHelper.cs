using System;
using System.Linq;

namespace Melmedex.Tools.Common
{
    public static class ExceptionsHelper
    {
        /// <summary>
        /// True when the exception, or any exception inside it (inner or aggregated), is a T.
        /// </summary>
        public static bool Contains<T>(Exception ex) where T : Exception
        {
            if (ex == null)
                return false;
            if (ex is T)
                return true;
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Any(Contains<T>))
                return true;
            return Contains<T>(ex.InnerException);
        }
    }
}
