/*
 * Asks a running instance over the local named pipe which account started it. Returns the first
 * line it sends, or null if nothing connects within 500 ms or any error occurs.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace SystemTrayApp
{
    internal class SingleInstancePipeClient
    {
        private const string PipeName = "DeviceApp_SingleInstance_Pipe";

        public static string? TryGetOwnerUser()
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.In);

                // 等待連線一次，連得到才算真正有實例
                client.Connect(500); // 500ms

                using var reader = new StreamReader(client, Encoding.UTF8);
                return reader.ReadLine();
            }
            catch
            {
                // 連不到 → 第一個啟動
                return null;
            }
        }

    }
}
