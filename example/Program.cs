// Does the gateway's part for one call: Example.exe <Operation> '<MethodData JSON>' [Code=Value ...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;
using Maritz.MMS.Entities.Performance;
using MarsFramework.Entities;
using TalmeRex;

namespace Example
{
    /// <summary>
    /// Builds a gateway call from the command line, runs one operation of TalmeRexPointBankService
    /// and prints its result; nothing here catches exceptions, so a bad name, bad JSON or a failing
    /// operation ends the run with an unhandled exception rather than a return code.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 2 when there are fewer than two arguments or any argument after the second has
        /// no '=', and 0 once the result has been printed.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args.Skip(2).Any(pair => pair.IndexOf('=') < 0))
            {
                Console.Error.WriteLine("usage: Example.exe <Operation> '<MethodData JSON>' [Code=Value ...]");
                return 2;
            }
            Type service = typeof(TalmeRexPointBankService);
            // operation is the public overload of args[0] taking exactly one
            // ImplementationDataObject, or null if there is none; the next statement uses the
            // same-named overload with three parameters, and First throws if no such overload
            // exists.
            MethodInfo operation = service.GetMethod(args[0], new[] { typeof(ImplementationDataObject) });
            // the operation's own overload names the type its MethodData holds
            Type methodDataType = service.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == args[0] && m.GetParameters().Length == 3).GetParameters()[0].ParameterType;

            ImplementationDataObject data = new ImplementationDataObject();
            using (MemoryStream json = new MemoryStream(Encoding.UTF8.GetBytes(args[1])))
            {
                // The JSON is read as methodDataType, so its member names must match that type's
                // serialised members.
                data.MethodData = new DataContractJsonSerializer(methodDataType).ReadObject(json);
            }
            data.appData = new ApplicationData();
            foreach (string pair in args.Skip(2))
            {
                // The guard at the top ensures '=' is present; splitting at the first one means
                // "Code=a=b" stores "a=b" under "Code", and a repeated code keeps its last value.
                int equals = pair.IndexOf('=');
                data.appData.Attributes[pair.Substring(0, equals)] = pair.Substring(equals + 1);
            }
            // Each run gets fresh event and transaction ids.
            data.iEvent = new MMSEvent { EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), ClientName = "Example", StartDateTime = DateTime.Now, Mode = Mode.Enabled };

            using (TalmeRexPointBankService pointsBank = new TalmeRexPointBankService())
            {
                // Reflection's Invoke wraps any exception the operation throws in a
                // TargetInvocationException; the result is written to standard output as JSON
                // before the service is disposed.
                Console.WriteLine(new JavaScriptSerializer().Serialize(operation.Invoke(pointsBank, new object[] { data })));
            }
            return 0;
        }
    }
}
