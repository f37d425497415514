using System;

namespace Alrinor.Disto.Api.Communication
{
    /// <summary>
    /// One text message and the name of the connection it came from or goes to. The payload
    /// carries no terminator; the forwarder adds it on sending and the receiver strips it.
    /// </summary>
    internal class Message
    {
        private String _Payload;
        private String _ChannelName;

        public Message(String p_Payload, String p_ChannelName)
        {
            _Payload = p_Payload;
            _ChannelName = p_ChannelName;
        }

        /// <summary>
        /// Settable, so a receiver can add the chunks of one message as they arrive.
        /// </summary>
        public String Payload
        {
            get { return _Payload; }
            set { _Payload = value; }
        }

        public String ChannelName
        {
            get { return _ChannelName; }
            set { _ChannelName = value; }
        }
    }
}
