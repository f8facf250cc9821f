// Stand-in for the Windows Installer engine, which does not run here. It calls DTF's custom action
// proxy as the engine's custom action host does, and serves the session calls that the actions make:
// CustomActionData from the command line, every other property empty, each log line to standard output.
// Usage: mono MsiEngine.exe <custom action> "<CustomActionData>"
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MsiEngine
{
    /// <summary>
    /// Closing an unknown handle still returns 0 here, since Remove on a missing key simply gives
    /// false; the Windows Installer engine returns ERROR_INVALID_HANDLE for a handle it did not
    /// issue.
    /// </summary>
    public static class Program
    {
        private const string Dtf = "Microsoft.Deployment.WindowsInstaller";
        private const int VT_I4 = 3;
        private const int VT_LPWSTR = 31;
        private const int SessionHandle = 1;

        private static readonly int FieldSize = 2 * IntPtr.Size;
        private static readonly IntPtr response = Marshal.AllocHGlobal(4 * FieldSize);
        private static readonly Dictionary<int, string[]> records = new Dictionary<int, string[]>();
        private static int lastHandle = SessionHandle;
        private static string customActionData;

        public static int Main(string[] args)
        {
            customActionData = args.Length > 1 ? args[1] : string.Empty;
            Assembly dtf = Assembly.Load(Dtf);

            // Mono hands the proxy back this very delegate, so it must be of DTF's MsiRemoteInvoke type.
            ParameterExpression id = Expression.Parameter(dtf.GetType(Dtf + ".RemoteMsiFunctionId"), "id");
            ParameterExpression request = Expression.Parameter(typeof(IntPtr), "request");
            ParameterExpression responseOut = Expression.Parameter(typeof(IntPtr).MakeByRefType(), "response");
            Delegate remoteInvoke = Expression.Lambda(dtf.GetType(Dtf + ".MsiRemoteInvoke"),
                Expression.Call(typeof(Program).GetMethod("Serve", BindingFlags.NonPublic | BindingFlags.Static),
                    Expression.Convert(id, typeof(int)), request, responseOut),
                id, request, responseOut).Compile();

            MethodInfo invokeCustomAction = dtf.GetType(Dtf + ".CustomActionProxy").GetMethod("InvokeCustomAction",
                new Type[] { typeof(int), typeof(string), typeof(IntPtr) });
            int result = (int)invokeCustomAction.Invoke(null, new object[]
            {
                SessionHandle,
                "CustomActions!InstallerFunctions.CustomActions." + args[0],
                Marshal.GetFunctionPointerForDelegate(remoteInvoke)
            });
            GC.KeepAlive(remoteInvoke);

            Console.WriteLine(Enum.ToObject(dtf.GetType(Dtf + ".ActionResult"), result));
            return result;
        }

        private static void Serve(int id, IntPtr request, out IntPtr responseOut)
        {
            int returnCode = 0;
            string value = null;
            switch (id)
            {
                case 1: // MsiCloseHandle
                    records.Remove(RequestInt(request, 0));
                    break;
                case 2: // MsiCreateRecord
                    returnCode = ++lastHandle;
                    records[returnCode] = new string[RequestInt(request, 0) + 1];
                    break;
                case 18: // MsiGetProperty
                    value = RequestString(request, 1) == "CustomActionData" ? customActionData : string.Empty;
                    break;
                case 22: // MsiProcessMessage
                    // Field 0 is printed exactly as set, with no field references substituted; the
                    // Windows Installer engine formats the record's template before it logs the
                    // message.
                    Console.WriteLine(records[RequestInt(request, 2)][0]);
                    break;
                case 25: // MsiRecordGetFieldCount
                    returnCode = records[RequestInt(request, 0)].Length - 1;
                    break;
                case 32: // MsiRecordSetString
                    records[RequestInt(request, 0)][RequestInt(request, 1)] = RequestString(request, 2);
                    break;
                default:
                    throw new NotSupportedException("The engine stand-in does not serve function " + id);
            }

            Marshal.WriteInt32(response, 0, VT_I4);
            Marshal.WriteInt32(response, IntPtr.Size, returnCode);
            Marshal.WriteInt32(response, FieldSize, VT_LPWSTR);
            Marshal.WriteIntPtr(response, FieldSize + IntPtr.Size, Marshal.StringToHGlobalUni(value));
            responseOut = response;
        }

        private static int RequestInt(IntPtr request, int field)
        {
            return Marshal.ReadInt32(request, field * FieldSize + IntPtr.Size);
        }

        private static string RequestString(IntPtr request, int field)
        {
            return Marshal.PtrToStringUni(Marshal.ReadIntPtr(request, field * FieldSize + IntPtr.Size));
        }
    }
}
