namespace BeldaRen.AirStream.Protocol
{
    /// <summary>
    /// Send uses only buffer[offset .. offset+length); with offset 4 and length 10, bytes 4 through
    /// 13.
    /// </summary>
    public interface IMessagePort
    {
        /// <summary>
        /// Sends a message to the message port.
        /// </summary>
        /// <param name="buffer">The buffer containing the message to send.</param>
        /// <param name="offset">The offset into the buffer where the message begins.</param>
        /// <param name="length">The length of the message.</param>
        void Send(byte[] buffer, int offset, int length);
    }
}
