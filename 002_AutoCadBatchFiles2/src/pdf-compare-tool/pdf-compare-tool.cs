/*
 * Wraps late-bound automation calls made through Type.InvokeMember: reading and writing public
 * instance properties, calling methods with positional or named arguments, reading indexed
 * members, and releasing COM objects. Members are resolved by name at run time, so a wrong name or
 * argument count fails only when the call runs. The class keeps no state beyond its binding-flag
 * constants.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CadRoadReferenceCenterline.OfficeWorker
{
    internal static class ComReflection
    {
        private const System.Reflection.BindingFlags GetFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty;
        private const System.Reflection.BindingFlags SetFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.SetProperty;
        private const System.Reflection.BindingFlags InvokeFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod;

        public static object Get(object target, string name)
        {
            return target.GetType().InvokeMember(name, GetFlags, null, target, null);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, SetFlags, null, target, new object[] { value });
        }

        public static object GetIndexed(object target, string name, params object[] indexes)
        {
            // Passes both a method-call and a property-get form of the same member to
            // ComIndexedAccessor.Get, so an indexed member can be reached either way; that method
            // decides which form is used.
            return CadRoadReferenceCenterline.BatchPlot.ComIndexedAccessor.Get(
                indexes,
                values => target.GetType().InvokeMember(name, InvokeFlags, null, target, values),
                values => target.GetType().InvokeMember(name, GetFlags, null, target, values));
        }

        public static object Invoke(object target, string name, params object[] arguments)
        {
            return target.GetType().InvokeMember(name, InvokeFlags, null, target, arguments);
        }

        public static object InvokeNamed(object target, string name, object[] arguments, string[] names)
        {
            // The names array labels the trailing arguments as named parameters, and the current
            // culture governs argument conversion.
            return target.GetType().InvokeMember(
                name,
                InvokeFlags,
                null,
                target,
                arguments,
                null,
                System.Globalization.CultureInfo.CurrentCulture,
                names);
        }

        public static void Release(ref object value)
        {
            object comObject = value;
            // The caller's reference is cleared first so it cannot reach the released wrapper;
            // FinalReleaseComObject drops the wrapper's count to zero, and any exception is
            // swallowed.
            value = null;
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                try
                {
                    Marshal.FinalReleaseComObject(comObject);
                }
                catch
                {
                }
            }
        }
    }
}
