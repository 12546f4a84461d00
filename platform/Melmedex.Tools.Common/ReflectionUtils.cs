using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Tools.Common
{
    public static class ReflectionUtils
    {
        /// <summary>
        /// Follows a dotted property path ("A.B.C"); null when a step is null or missing.
        /// </summary>
        public static object GetNestedPropertyValue(object obj, string path)
        {
            foreach (var part in path.Split('.'))
            {
                if (obj == null)
                    return null;
                obj = obj.GetType().GetProperty(part)?.GetValue(obj);
            }
            return obj;
        }

        /// <summary>
        /// Every value a dotted path reaches when steps may pass through lists: "Items.Name" gives
        /// the Name of each item. A list at the end is flattened into its elements.
        /// </summary>
        public static IEnumerable<object> GetNestedPropertiesValuesInList(object obj, string path)
        {
            IEnumerable<object> current = new[] { obj };
            foreach (var part in path.Split('.'))
            {
                current = current.Where(o => o != null)
                    .Select(o => o.GetType().GetProperty(part)?.GetValue(o))
                    .SelectMany(Flatten)
                    .ToList();
            }
            return current;
        }

        private static IEnumerable<object> Flatten(object value)
        {
            if (value is IEnumerable list && !(value is string) && !(value is IDictionary))
                return list.Cast<object>();
            return new[] { value };
        }
    }
}
