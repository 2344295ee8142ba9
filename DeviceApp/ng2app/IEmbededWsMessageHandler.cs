/*
 * Declares the callback through which a handler processes one incoming websocket message.
 */
using System.Windows.Forms;
using log4net;
using ng2app;
using WebSocketSharp;
using SystemTrayApp;

namespace ng2app
{
    interface IEmbededWsMessageHandler
    {
        void process(StaWebsocketController wsb, MessageEventArgs evt);
    }
}
