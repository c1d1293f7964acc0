/*
 * The constructor writes the devices and g-sensor files the stubs read, names them in environment
 * variables and deletes the database and the MelnoVo log so both start anew; the static helpers
 * give tests a client from the COM class factory, direct SQL on the database, a polling wait and a
 * callback recorder.
 */
using MelnoVo;
using System;
using System.Collections.Concurrent;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Xunit;

namespace GalviVia.Tests
{
    /// <summary>
    /// The service is a singleton over one database file, so every test shares this state: a fresh
    /// database, one configured default speaker processed by a DSP module, and a g-sensor in laptop mode.
    /// </summary>
    public class ServiceFixture
    {
        public const string SpeakerId = "{6F1E35A0-1B23-4C11-9E45-2A7B8C9D0E11}";
        public const string Speaker = SpeakerId + ";1;2;1;1;1;2.1.1;Speakers (Test)";
        public static readonly string Devices = Path.Combine(Path.GetTempPath(), "galvivia-test-devices.txt");
        public static readonly string GSensor = Path.Combine(Path.GetTempPath(), "galvivia-test-gsensor.txt");
        public static readonly string Database = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fentetia\DAX2\DAX2.sdf");
        public static readonly string MelnoVoLog = Path.Combine(Path.GetTempPath(), "galvivia-test-melnovo.log");

        public ServiceFixture()
        {
            SetDevices(Speaker);
            File.WriteAllText(GSensor, "2\n");
            // These are set in this process, where the service also runs, so the stubs see them;
            // GSensor.Read looks its variable up on every call.
            Environment.SetEnvironmentVariable("GALVIVIA_DEVICES", Devices);
            Environment.SetEnvironmentVariable("GALVIVIA_GSENSOR", GSensor);
            File.Delete(Database);
            // MelnoVo reads LogConfig.txt beside MelnoVo.dll once a process, when it is first used
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(new Uri(typeof(DAXAPO).Assembly.CodeBase).LocalPath), "LogConfig.txt"), MelnoVoLog + "\n");
            File.Delete(MelnoVoLog);
        }

        public static void SetDevices(params string[] lines)
        {
            // One line per device, each ending in a newline; the service notices the rewrite,
            // which the endpoint events in EndpointTests wait for.
            File.WriteAllText(Devices, string.Join("\n", lines) + "\n");
        }

        /// <summary>
        /// A client as COM hands it out: the object that the registered class factory creates.
        /// </summary>
        public static GalviVia Client(string user = "Admin")
        {
            Guid iid = typeof(IGalviViaManager).GUID;
            IntPtr unknown;
            // 0 is S_OK; a zero outer pointer asks for an object that is not aggregated.
            Assert.Equal(0, new DAX2APIClassFactory().CreateInstance(IntPtr.Zero, ref iid, out unknown));
            GalviVia client = (GalviVia)Marshal.GetObjectForIUnknown(unknown);
            // The reference CreateInstance added for the returned pointer is released once the
            // managed object is in hand.
            Marshal.Release(unknown);
            Assert.True(client.Initialize(user));
            return client;
        }

        public static int Execute(string sql, params object[] nameValues)
        {
            using (var conn = new SqlCeConnection("Data Source = " + Database))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // nameValues holds pairs, name then value, such as "@id", 7; an odd count
                    // throws when i + 1 runs past the end.
                    for (int i = 0; i < nameValues.Length; i += 2)
                        cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        public static bool Exists(string sql, params object[] nameValues)
        {
            using (var conn = new SqlCeConnection("Data Source = " + Database + "; SSCE:Mode=Read Only"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < nameValues.Length; i += 2)
                        cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                    return cmd.ExecuteReader().Read();
                }
            }
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            // Polls every 20 ms until the condition holds or the time, 5 s by default, runs out,
            // then asserts it once more so that a timeout fails the test.
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(20);
            Assert.True(condition());
        }
    }

    /// <summary>
    /// Binds the fixture to the Service collection, so xUnit builds it once and runs the
    /// collection's test classes one at a time.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Records every call made on an event interface, as "Method(arg,arg)".
    /// </summary>
    public class Recorder<T> : RealProxy
    {
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        public readonly T Sink;

        public Recorder() : base(typeof(T))
        {
            Sink = (T)GetTransparentProxy();
        }

        /// <summary>
        /// Each call is kept as its name and arguments, with arrays joined by spaces and null
        /// written as null, such as OnActiveEndpointChanged(0,False); the call returns null with no
        /// out values.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Calls.Enqueue(call.MethodName + "(" + string.Join(",", call.Args.Select(a => a is Array ? string.Join(" ", ((Array)a).Cast<object>()) : a ?? "null")) + ")");
            return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
        }
    }
}
