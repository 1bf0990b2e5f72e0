using System.Collections.Generic;

namespace Zalritor.Net
{
    /// <summary>
    /// Values a view's owner writes in OnNetworkSerialize, read back in the same order by the others.
    /// </summary>
    public class NetworkStream
    {
        readonly List<object> _values;
        int _next;

        public NetworkStream(bool isWriting, object[] values)
        {
            IsWriting = isWriting;
            _values = values != null ? new List<object>(values) : new List<object>();
        }

        public bool IsWriting { get; }

        public void SendNext(object value) => _values.Add(value);

        /// <summary>The next value in write order, or null past the end.</summary>
        public object ReceiveNext() => _next < _values.Count ? _values[_next++] : null;

        public object[] ToArray() => _values.ToArray();
    }
}
