using System;

namespace Melmedex.Tools.Common
{
    public static class TypeExtensions
    {
        /// <summary>
        /// "Full.Type.Name, AssemblyName": the form settings store and Type.GetType reads back.
        /// </summary>
        public static string GetTypeAndAssemblyName(this Type type)
        {
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }
    }
}
