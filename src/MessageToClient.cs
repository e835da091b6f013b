/*
 * One message exchanged between processes as JSON; its guid pairs a request with its reply.
 */
using System;

namespace ProcessCommunication
{
    [Serializable]
    public class MessageToClient
    {
        public int messageId;
        public bool isCallback;
        public Guid guid;
        public string data;
        [NonSerialized]
        public Action onAnswerCallback;
        public bool shouldWait;
    }
}
