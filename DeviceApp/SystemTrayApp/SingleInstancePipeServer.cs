using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Security.Principal;

namespace SystemTrayApp
{
    internal class SingleInstancePipeServer
    {
        private const string PipeName = "DeviceApp_SingleInstance_Pipe";

        public void Start()
        {
            // As a background thread it does not keep the process alive after the UI exits.
            Thread thread = new Thread(Listen)
            {
                IsBackground = true
            };
            thread.Start();
        }

        private void Listen()
        {
            while (true)
            {
                try
                {
                    using var pipeServer = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.Out,
                        1,
                        PipeTransmissionMode.Byte
                    );

                    pipeServer.WaitForConnection();

                    using var writer = new StreamWriter(pipeServer, Encoding.UTF8)
                    {
                        AutoFlush = true
                    };

                    writer.WriteLine(Environment.UserDomainName + "\\" + Environment.UserName);
                }
                catch (Exception ex)
                {
                    StartupLog.Write(ex.Message);
                }
            }
        }
    }
}
