/*
 * Lets only the licensing component open databases: the first method on the call stack outside
 * this assembly must be declared in TELRAVIK.VLM.Licensing or a namespace beneath it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TELRAVIK.VLM.DatabaseCommon
{
    public static class CallerVerification
    {
        private const string LicensingNamespace = "TELRAVIK.VLM.Licensing";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ThrowIfCallingMethodIsNotLicensing()
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            var caller = new StackTrace().GetFrames()
                                         .Select(frame => frame.GetMethod())
                                         .FirstOrDefault(method => method?.DeclaringType != null && method.DeclaringType.Assembly != thisAssembly);
            var callerNamespace = caller?.DeclaringType.Namespace ?? string.Empty;
            if (callerNamespace != LicensingNamespace && !callerNamespace.StartsWith(LicensingNamespace + ".", StringComparison.Ordinal))
                throw new UnauthorizedAccessException(SQLiteUtils.FormatString("{0}.{1} may only be called by the licensing component.", caller?.DeclaringType.FullName, caller?.Name));
        }
    }
}
