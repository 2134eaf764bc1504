/*
 * Starts a .NET Remoting server that listens on a TCP port given as the first argument, publishes
 * ServerSessionProxy there, then keeps the process alive so the channel keeps serving calls.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

using System.Runtime.Remoting.Activation;
using System.Threading;

using DorleRaLibS.Base;

namespace DorleRaServer
{
    public class Program
    {
        static void Main(string[] args)
        {
            // With no argument or a non-numeric one this throws, so there is no default port.
            int port = Int32.Parse(args[0]);

            // https://learn.microsoft.com/en-us/dotnet/framework/remoting/creating-and-registering-a-tcp-channel

            TcpChannel chan = new TcpChannel(port);
            ChannelServices.RegisterChannel(chan, false);

            RemotingConfiguration.ApplicationName = "DorleRaServer";
            // SingleCall makes a new ServerSessionProxy for each incoming call, so no instance
            // state survives between calls.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServerSessionProxy), "DorleRaServer",
                WellKnownObjectMode.SingleCall);

            Console.WriteLine("Server running at port number " + port.ToString());
            Console.WriteLine("Have a nice day.");

            while (true)
            {
                // Main must not return, because ending the process would close the listening
                // channel.
                Thread.Sleep(10000000);    // block forever
            }
        }
    }
}
