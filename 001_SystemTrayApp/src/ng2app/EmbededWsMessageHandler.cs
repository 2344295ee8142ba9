using SystemTrayApp;
using WebSocketSharp;
namespace ng2app
{
    class EmbededWsMessageHandler : IEmbededWsMessageHandler
    {
        public void process(StaWebsocketController wsb, MessageEventArgs evt) { }
    }
}
