using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// Reads an indexed COM member ("Item") that one Office collection exposes as a method and another as a
    /// parameterized property: the method form first, the property form when the method is not found.
    /// </summary>
    internal static class ComIndexedAccessor
    {
        // -2147352573 = DISP_E_MEMBERNOTFOUND, -2147352570 = DISP_E_UNKNOWNNAME.
        private const int MemberNotFound = -2147352573;
        private const int UnknownName = -2147352570;

        public static object Get(
            object[] indexes,
            Func<object[], object> invokeMethod,
            Func<object[], object> getProperty)
        {
            try
            {
                return invokeMethod(indexes);
            }
            catch (Exception error)
            {
                if (!IsMemberNotFound(error)) throw;
                return getProperty(indexes);
            }
        }

        private static bool IsMemberNotFound(Exception error)
        {
            TargetInvocationException invocation = error as TargetInvocationException;
            if (invocation != null && invocation.InnerException != null) error = invocation.InnerException;
            if (error is MissingMemberException) return true;
            COMException com = error as COMException;
            return com != null && (com.ErrorCode == MemberNotFound || com.ErrorCode == UnknownName);
        }
    }
}
