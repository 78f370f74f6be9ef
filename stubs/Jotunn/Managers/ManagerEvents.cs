// Stand-in for Jotunn: raising a manager event so that one failing handler does not stop the others
using System;

namespace Jotunn.Managers
{
    internal static class ManagerEvents
    {
        public static void SafeInvoke(Action handlers, string eventName)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception thrown at event " + eventName + " in " + handler.Method.DeclaringType + "." + handler.Method.Name + ":\n" + e);
                }
            }
        }
    }
}
