using MelnoVo;
using System;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace MelnoVoHost
{
    /// <summary>
    /// Does the part of the audio engine's processing object that loads MelnoVo for one device:
    /// MelnoVoHost deviceId formFactor friendlyName version
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            var apo = new DAXAPO();
            Console.WriteLine("Initialize: " + apo.Initialize(args[0], int.Parse(args[1]), args[2], args[3]));
            apo.RegisterCallback((IDAXAPOEvents)new PrintedEvents().GetTransparentProxy());
            apo.ForceUpdate();
            apo.SetVisualizationData(new float[] { 0.25f, 0.5f, 0.75f }, new float[] { 1f, 2f, 3f });
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            apo.Uninitialize();
        }
    }

    /// <summary>
    /// Prints each change that MelnoVo calls back with on one line.
    /// </summary>
    class PrintedEvents : RealProxy
    {
        public PrintedEvents() : base(typeof(IDAXAPOEvents))
        {
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Console.WriteLine(call.MethodName + " " + string.Join(" | ", call.Args.Select(a => a is Array ? string.Join(" ", ((Array)a).Cast<object>()) : a ?? "null")));
            return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
        }
    }
}
