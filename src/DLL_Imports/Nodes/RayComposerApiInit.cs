/*
 * Runs RCInit when Start is called, logging its integer result at debug level, and RCExit when
 * Shutdown is called.
 */
using VVVV.PluginInterfaces.V2;
using VVVV.Core.Logging;
using RayComposer;

namespace VVVV.Nodes
{
    [Startable]
    public class RayComposerApiInit: IStartable
    {
        public void Start()
        {
            int result = RCDev.RCInit();
            DefaultLogger l = new DefaultLogger();
            l.Log(LogType.Debug, "RayComposer API Init. Result: {0}", result);
        }

        public void Shutdown()
        {
            RCDev.RCExit();
        }
    }
}
