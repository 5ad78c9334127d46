/*
 * Tests whether a service answers at a named-pipe address. It opens an unsecured channel and makes
 * one GetProjectInfo call. Any exception is swallowed and read as no answer, so the result is
 * false.
 */
using System;

namespace BogartCompoesyInterconnect
{
    public class Utils
    {
        public static bool CheckPipe(string baseaddress, string name)
        {
            bool rv = false;
            System.ServiceModel.ChannelFactory<IBogartCompoesyInterconnect> client = null;
            try
            {
                client = new System.ServiceModel.ChannelFactory<IBogartCompoesyInterconnect>
                (
                  new System.ServiceModel.NetNamedPipeBinding(System.ServiceModel.NetNamedPipeSecurityMode.None),
                  new System.ServiceModel.EndpointAddress(baseaddress + "/" + name)
                );

                var callbackInstance = client.CreateChannel();
                // The returned info is unused: getting past this call without an exception is what
                // marks the pipe as live.
                var info = callbackInstance.GetProjectInfo();
                rv = true;
                client.Close();
                // Clearing the factory after a clean Close leaves the finally block nothing to
                // abort.
                client = null;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Non-null here means the call or Close threw, so the factory is aborted to
                // release it.
                if (client != null)
                {
                    client.Abort();
                    client.Close();
                    client = null;
                }
            }

            return rv;
        }
    }
}
